/// <summary>
/// Writes a byte buffer into one of three fixed data-flash regions over the CUCom link, block by
/// block, and checks each block by reading it back. It brackets each transfer with a four-byte mark
/// stored just below the region. Callers run Start, then Step until steps_remains reaches zero,
/// then Finish. Start records the buffer and resets the cursors that each verified Step advances.
/// Start writes 0 to the mark and Finish writes the caller's value, so the mark holds 0 while a
/// region is only partly written. SetFlag1 and SetFlag2 write single bytes at fixed offsets,
/// separate from that sequence, and every byte-returning method uses 0 for success and 1 for
/// failure.
/// </summary>
public class CUpdateDataFlash
{
   public CMessenger messenger;
   public CUCom UCom;

   private byte[] data;
   public int steps_total;
   public int steps_remains;
   private int bytes_remains;
   private int buf_addr;
   private int flash_addr;

   public enum CFlagType {
      FLAG_OK = 0,
      FLAG_RESET_REQUEST,
      FLAG_RESET
   };

   /// <summary>
   /// Bytes per Step; both Start's step count and Step's block sizing depend on it.
   /// </summary>
   private static int default_block_size = 256;

   public CUpdateDataFlash()
   {
      messenger = new CMessenger();
      UCom = null;
      data = null;
   }

   /// <summary>
   /// Stores _val little-endian at the mark address of the chosen block, which sits 0x400 bytes
   /// below that block's data start in Start; for _val 600 (0x258) the bytes sent are 0x58, 0x02,
   /// 0x00, 0x00. Returns 0 only when the device write reports 0.
   /// </summary>
   public byte MakeSpecialMark( uint _val, byte _block )
   {
      int flash_addr=0;

      // Prepare flash addr
      byte[] val = new byte[4] {
      (byte)_val,
      (byte)(_val>>8),
      (byte)(_val>>16),
      (byte)(_val>>24) };

      switch( _block )
      {
         case 1:  flash_addr = 0x00002800; break;
         case 2:  flash_addr = 0x00022C00; break;
         case 3:  flash_addr = 0x00043000; break;
      }

      // Make four bytes
      if( UCom.CmdDFlashWrite( flash_addr, val, 0, 4 ) == 0 )
         return 0;

      return 1;
   }

   /// <summary>
   /// Requires a bound UCom, a nonzero size and a block of at most 3. The step count is size/256
   /// plus one, so 600 bytes give 2 + 1 = 3 steps of 256, 256 and 88 bytes. Only the array
   /// reference is kept, so the caller must leave the array unchanged until the steps are done.
   /// </summary>
   public byte Start( byte[] _data, int _size, byte _block )
   {
      // Trace to debug
      ///////////////////////////////////////////////////
      if( messenger.mode >= 2 )
      {
         messenger.WriteLine( "Execute function Start" );
      }
      ///////////////////////////////////////////////////

      if( UCom == null ) return 1;
      if( _size == 0 ) return 1;
      // Only for three pld cfg
      if( _block > 3 ) return 1;

      data = _data;

      int steps = _size / default_block_size + 1;
      steps_total = steps;
      steps_remains = steps;
      bytes_remains = _size;
      buf_addr = 0;

      // Prepare flash addr
      switch( _block )
      {
         case 1:  flash_addr = 0x00002C00; break;
         case 2:  flash_addr = 0x00023000; break;
         case 3:  flash_addr = 0x00043400; break;
      }

      ///////////////////////////////////////////////////
      if( messenger.mode >= 2 )
      {
         messenger.WriteLine( "Total steps count = " + steps );
      }
      ///////////////////////////////////////////////////

      // Mark as uncompleted ...
      if( MakeSpecialMark( 0, _block ) == 0 )
         return 0;

      return 1;
   }

   /// <summary>
   /// Writes the next block of at most 256 bytes, reads it into a fresh buffer and compares it byte
   /// by byte. The cursors move only after a match, so a failed call leaves the state unchanged and
   /// calling again retries the same block. Returns 1 when no steps remain, so the loop must end on
   /// steps_remains, not on the return value.
   /// </summary>
   public byte Step()
   {
      int cur_block_size,i;

      // Trace to debug
      ///////////////////////////////////////////////////
      if( messenger.mode >= 2 )
      {
         messenger.WriteLine( "Execute function Step" );
      }
      ///////////////////////////////////////////////////

      if( UCom == null ) return 1;
      if( steps_remains == 0 ) return 1;

      if( bytes_remains < default_block_size )
         cur_block_size = bytes_remains;
      else
         cur_block_size = default_block_size;

      if( data == null ) return 1;

      if( messenger.mode >= 2 )
      {
         messenger.WriteLine( "Write " + cur_block_size + " bytes, " +
                              "addr=0x" + flash_addr.ToString( "X8" )
                            );
      }

      if( UCom.CmdDFlashWrite( flash_addr, data, buf_addr, cur_block_size ) != 0 )
         return 1;

      if( UCom.CmdDFlashReadInit( flash_addr, cur_block_size ) != 0 )
      {
         if( messenger.mode >= 2 )
            messenger.WriteLine( "Prepare for read failed" );
         return 1;
      }
      byte[] data_buf = new byte[cur_block_size];
      if( UCom.CmdDFlashRead( data_buf, cur_block_size ) != 0 )
      {
         if( messenger.mode >= 2 )
            messenger.WriteLine( "Read failed" );
         return 1;
      }
      for( i = 0; i != cur_block_size; i++ )
      {
         if( data_buf[i] != data[buf_addr+i] )
         {
            if( messenger.mode >= 2 )
               messenger.WriteLine( "Сheck error" );
            return 1;
         }
      }

      steps_remains = steps_remains - 1;
      bytes_remains = bytes_remains - cur_block_size;
      flash_addr = flash_addr + cur_block_size;
      buf_addr = buf_addr + cur_block_size;

      return 0;
   }

   public byte Finish( uint _val, byte _block )
   {
      if( messenger.mode >= 2 )
      {
         messenger.WriteLine( "UpdateDFlash finish:" );
      }

      if( MakeSpecialMark( _val, _block ) != 0 )
         return 1;

      return 0;
   }

   /// <summary>
   /// Writes the flag's enum value as one byte at data-flash offset 0x0200, and SetFlag2 does the
   /// same at 0x0201. The local array hides the data field.
   /// </summary>
   public byte SetFlag1( CFlagType _flag )
   {
      if( messenger.mode >= 2 )
         messenger.WriteLine( "SetFlag1:" );

      byte[] data = new byte[1] { (byte)_flag };

      if( UCom.CmdDFlashWrite( 0x0200, data, 0, 1 ) == 0 )
         return 0;

      return 1;
   }

   public byte SetFlag2( CFlagType _flag )
   {
      if( messenger.mode >= 2 )
         messenger.WriteLine( "SetFlag2:" );

      byte[] data = new byte[1] { (byte)_flag };

      if( UCom.CmdDFlashWrite( 0x0201, data, 0, 1 ) == 0 )
         return 0;

      return 1;
   }
}
