/*
 * Drives CUCom and the update classes through a CAtE1Device on its pseudo-terminal, then checks
 * what landed in the device's mcu_flash and data_flash arrays. Each test builds its own device in
 * a using block, so Dispose stops the device thread and removes the /dev/ttyUSB0 link before the
 * next test links it again. The device must be started before UComConnect, since only its Run
 * thread answers the ID byte. The test that needs a damaged reply skips Start and plays the device
 * side by hand with Read, Write and Frame.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// CUCom and the update parts against the instrument stand-in, joined as Form1 joins them
public class DeviceTests
{
   /// <summary>
   /// Sets the CUCom messenger level from the debug_level of a fresh CUpdateConfig.
   /// </summary>
   static CUCom NewUCom()
   {
      CUCom ucom = new CUCom();
      ucom.messenger.mode = new CUpdateConfig().debug_level;
      return ucom;
   }

   [Fact]
   public void ConnectReadsTheInstrumentAndCanConnectAgain()
   {
      using( CAtE1Device device = new CAtE1Device() )
      {
         device.Start();
         CUCom ucom = NewUCom();

         Assert.Equal( 0, ucom.UComConnect() );
         // The device sends its sn string as six ASCII characters after the ID in every frame, and
         // the test expects CUCom to hold it as the number 240617.
         Assert.Equal( 240617, ucom.device_sn );
         int pcb_ver = 0, ldr_ver = 0, sft_ver = 0;
         // CmdGetDeviceInfo takes pointers, so the call needs an unsafe block and a build that
         // allows unsafe code.
         unsafe
         {
            Assert.Equal( 0, ucom.CmdGetDeviceInfo( &pcb_ver, &ldr_ver, &sft_ver ) );
         }
         // The device answers command 0x02 with pcb_ver, ldr_ver and sft_ver packed as three
         // 4-byte ints in BitConverter order, here 171, 151 and 130.
         Assert.Equal( new int[] { 171, 151, 130 }, new int[] { pcb_ver, ldr_ver, sft_ver } );
         Assert.Equal( 0, ucom.UComDisconnect() );

         // A second connect can succeed only once the device's Run loop is back to waiting for the
         // ID byte, which happens after a 0xF0 or 0xF1 command or a damaged frame ends Command.
         Assert.Equal( 0, ucom.UComConnect() );
         Assert.Equal( 0, ucom.UComDisconnect() );
      }
   }

   [Fact]
   public void McuFlashPartWritesTheProgramAboveTheLoaderAndTheVersion()
   {
      using( CAtE1Device device = new CAtE1Device() )
      {
         new Random( 1 ).NextBytes( device.mcu_flash );  // an old program: the sectors must be erased
         device.Start();
         CUCom ucom = NewUCom();
         Assert.Equal( 0, ucom.UComConnect() );
         CUpdateConfig config = new CUpdateConfig();
         config.UpdateMcuProgInit();
         CUpdateMcuFlash mcu = new CUpdateMcuFlash();
         mcu.UCom = ucom;

         // Start is expected to refuse a size of 0x20000 with 1 and to accept the image's real
         // size.
         Assert.Equal( 1, mcu.Start( config.mcu_prog_data, 0x20000 ) );
         Assert.Equal( 0, mcu.Start( config.mcu_prog_data, config.mcu_prog_data_size ) );
         while( mcu.steps_remains > 0 )
            Assert.Equal( 0, mcu.Step() );
         Assert.Equal( 0, mcu.Finish( 135 ) );
         ucom.UComDisconnect();

         // Only the bytes from 0x20000 up to the image's end are compared, and the random bytes
         // below stay unchecked. Because the device's 0x21 write ANDs into flash, matching the
         // image over random old contents shows that each sector was erased to 0xFF first.
         int size = config.mcu_prog_data_size - 0x20000;
         Assert.Equal( config.mcu_prog_data.Skip( 0x20000 ), device.mcu_flash.Skip( 0x20000 ).Take( size ) );
         // The version 135 is expected as an int at 0x7D000, the same number the window shows as
         // xxx.yyy.135.
         Assert.Equal( 135, BitConverter.ToInt32( device.mcu_flash, 0x7D000 ) );
      }
   }

   [Fact]
   public void DataFlashPartWritesAConfigurationWithItsSizeAndTheFlags()
   {
      using( CAtE1Device device = new CAtE1Device() )
      {
         device.Start();
         CUCom ucom = NewUCom();
         Assert.Equal( 0, ucom.UComConnect() );
         CUpdateConfig config = new CUpdateConfig();
         config.UpdatePldCfgInit( 2 );
         CUpdateDataFlash dflash = new CUpdateDataFlash();
         dflash.UCom = ucom;

         Assert.Equal( 0, dflash.Start( config.pld_cfg_data, config.pld_cfg_data_size, 2 ) );
         while( dflash.steps_remains > 0 )
            Assert.Equal( 0, dflash.Step() );
         Assert.Equal( 0, dflash.MakeSpecialMark( (uint)config.pld_cfg_data_size, 2 ) );
         Assert.Equal( 0, dflash.SetFlag1( CUpdateDataFlash.CFlagType.FLAG_RESET_REQUEST ) );
         Assert.Equal( 0, dflash.SetFlag2( CUpdateDataFlash.CFlagType.FLAG_RESET ) );
         ucom.UComDisconnect();

         // Configuration 2 is expected at 0x23000, with its size as an int 0x400 below, at
         // 0x22C00.
         Assert.Equal( config.pld_cfg_data, device.data_flash.Skip( 0x23000 ).Take( config.pld_cfg_data_size ) );
         Assert.Equal( config.pld_cfg_data_size, BitConverter.ToInt32( device.data_flash, 0x22C00 ) );
         // The two flags are expected as the bytes 1 and 2 at 0x200 and 0x201.
         Assert.Equal( new byte[] { 1, 2 }, device.data_flash.Skip( 0x200 ).Take( 2 ) );
      }
   }

   [Fact]
   public void NoAnswerNoConnectionAndADamagedAnswerAreRefused()
   {
      CUCom ucom = NewUCom();

      // No device exists here, so connect is expected to fail with 1, and a data command on the
      // unconnected CUCom is expected to fail the same way.
      Assert.Equal( 1, ucom.UComConnect() );
      Assert.Equal( 1, ucom.ExecCmd( CUCom.CUComCmdType.DATA_TX, 0x20, new byte[1], 1 ) );

      // The instrument's side played here: its answer to SYNC has a wrong checksum
      using( CAtE1Device device = new CAtE1Device() )
      {
         // Start is not called, so no Run thread competes for the bytes. This thread reads the ID,
         // answers with one zero data byte, reads the host's 8-byte empty frame, and then sends
         // the inverted S/N.
         Thread instrument = new Thread( () =>
         {
            device.Read( 1 );
            device.Write( device.Frame( new byte[1] ) );
            device.Read( 8 );
            byte[] sync = device.Frame( Encoding.ASCII.GetBytes( device.sn ).Select( b => (byte)~b ).ToArray() );
            // Raising the last byte breaks the byte-sum checksum, so CUCom has to reject the SYNC
            // answer.
            sync[sync.Length - 1]++;
            device.Write( sync );
         } );
         instrument.Start();

         Assert.Equal( 1, ucom.UComConnect() );
         Assert.False( ucom.is_connected );
         // The join comes before Dispose, so the thread's Read and Write finish before the master
         // descriptor is closed.
         instrument.Join();
      }
   }
}
