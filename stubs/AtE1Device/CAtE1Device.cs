// Stand-in for the AT-E1 instrument in its loader's update mode: the real instrument can't be had here.
// It answers CUCom's protocol on a pseudo-terminal linked as /dev/ttyUSB0, with the LPC2368's MCU flash
// and the data flash (512 KB each) in memory. Run as a program: mono AtE1Device.exe [board loader software]
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

public class CAtE1Device : IDisposable
{
   public const String link_name = "/dev/ttyUSB0";
   public const int memory_size = 0x80000;

   public byte device_id = 0x13;
   public String sn = "240617";
   public int pcb_ver = 171;
   public int ldr_ver = 151;
   public int sft_ver = 130;

   public byte[] mcu_flash = new byte[memory_size];
   public byte[] data_flash = new byte[memory_size];

   // A line for each command, and where the memories are saved at each disconnect or exit
   public TextWriter log = null;
   public String save_folder = null;

   private int master, slave;
   private Thread thread = null;
   private volatile bool stop = false;
   private int mcu_read_addr, dflash_read_addr, dflash_read_size;

   [DllImport( "libc" )] static extern int posix_openpt( int flags );
   [DllImport( "libc" )] static extern int grantpt( int fd );
   [DllImport( "libc" )] static extern int unlockpt( int fd );
   [DllImport( "libc" )] static extern IntPtr ptsname( int fd );
   [DllImport( "libc" )] static extern int open( String path, int flags );
   [DllImport( "libc" )] static extern int close( int fd );
   [DllImport( "libc" )] static extern int tcgetattr( int fd, byte[] termios );
   [DllImport( "libc" )] static extern void cfmakeraw( byte[] termios );
   [DllImport( "libc" )] static extern int tcsetattr( int fd, int when, byte[] termios );
   [DllImport( "libc" )] static extern int poll( int[] pollfd, uint n, int timeout );
   [DllImport( "libc" )] static extern IntPtr read( int fd, byte[] buf, IntPtr n );
   [DllImport( "libc" )] static extern IntPtr write( int fd, byte[] buf, IntPtr n );
   [DllImport( "libc" )] static extern IntPtr readlink( String path, byte[] buf, IntPtr n );
   [DllImport( "libc" )] static extern int symlink( String target, String path );
   [DllImport( "libc" )] static extern int unlink( String path );

   private const int O_RDWR = 2, O_NOCTTY = 0x100;

   // Opens the pseudo-terminal in raw mode and links /dev/ttyUSB0 to its slave
   public CAtE1Device()
   {
      for( int i = 0; i < memory_size; i++ )
         mcu_flash[i] = data_flash[i] = 0xFF;

      master = posix_openpt( O_RDWR | O_NOCTTY );
      if( master < 0 || grantpt( master ) != 0 || unlockpt( master ) != 0 )
         throw new IOException( "No pseudo-terminal" );
      String slave_name = Marshal.PtrToStringAnsi( ptsname( master ) );

      // Held open, so that the terminal keeps its mode and the master doesn't hang up between connections
      slave = open( slave_name, O_RDWR | O_NOCTTY );
      byte[] termios = new byte[256];
      tcgetattr( slave, termios );
      cfmakeraw( termios );
      tcsetattr( slave, 0, termios );

      if( (long)readlink( link_name, new byte[256], (IntPtr)256 ) >= 0 )
         unlink( link_name );
      if( symlink( slave_name, link_name ) != 0 )
         throw new IOException( "Can't link " + link_name + " to " + slave_name );
   }

   public void Start()
   {
      thread = new Thread( Run );
      thread.IsBackground = true;
      thread.Start();
   }

   public void Dispose()
   {
      stop = true;
      if( thread != null ) thread.Join();
      unlink( link_name );
      close( slave );
      close( master );
   }

   // n bytes from the host; null once disposed
   public byte[] Read( int n )
   {
      byte[] buf = new byte[n], part = new byte[n];
      int got = 0;

      while( got < n )
      {
         if( stop ) return null;
         // struct pollfd { int fd; short events = POLLIN; short revents; }
         if( poll( new int[2] { master, 1 }, 1, 100 ) <= 0 ) continue;
         int r = (int)read( master, part, (IntPtr)( n - got ) );
         if( r <= 0 ) continue;
         Array.Copy( part, 0, buf, got, r );
         got += r;
      }
      return buf;
   }

   public void Write( byte[] buf )
   {
      write( master, buf, (IntPtr)buf.Length );
   }

   // [id, S/N, data, checksum]; the checksum is the byte sum of the rest
   public byte[] Frame( byte[] data )
   {
      byte[] frame = new byte[data.Length + 8];
      frame[0] = device_id;
      Encoding.ASCII.GetBytes( sn, 0, 6, frame, 1 );
      Array.Copy( data, 0, frame, 7, data.Length );
      for( int i = 0; i < frame.Length - 1; i++ )
         frame[frame.Length - 1] += frame[i];
      return frame;
   }

   // The data of the host's next frame; null when it isn't ours or is damaged
   private byte[] ReadFrame( int size )
   {
      byte[] frame = Read( size + 8 );
      if( frame == null ) return null;

      byte[] data = new byte[size];
      Array.Copy( frame, 7, data, 0, size );
      byte[] expected = Frame( data );
      for( int i = 0; i < frame.Length; i++ )
         if( frame[i] != expected[i] )
         {
            Log( "Bad frame, waiting for the ID" );
            return null;
         }
      return data;
   }

   private void Log( String line )
   {
      if( log != null ) log.WriteLine( line );
   }

   private void Run()
   {
      while( ! stop )
      {
         byte[] id = Read( 1 );
         if( id == null || id[0] != device_id ) continue;

         Log( "ID 0x" + id[0].ToString( "X2" ) + ", S/N " + sn );
         Write( Frame( new byte[1] { 0 } ) );

         if( ReadFrame( 0 ) == null ) continue;
         byte[] sync = Encoding.ASCII.GetBytes( sn );
         for( int i = 0; i < sync.Length; i++ )
            sync[i] = (byte)~sync[i];
         Log( "SYNC" );
         Write( Frame( sync ) );

         while( Command() ) ;
      }
   }

   // One command of the host; false when it disconnects or a frame is damaged
   private bool Command()
   {
      byte[] cmd = ReadFrame( 1 );
      if( cmd == null ) return false;
      byte code = cmd[0];

      // Data sizes: to the device (DATA_TX) or from it (DATA_RX)
      int tx_size = 0, rx_size = 0;
      switch( code )
      {
         case 0x02: rx_size = 12; break;
         case 0x20: tx_size = 1; break;
         case 0x21: tx_size = 256 + 5; break;
         case 0x22: tx_size = 4; break;
         case 0x23: rx_size = 256; break;
         case 0x2A: tx_size = 256 + 8; break;
         case 0x2B: tx_size = 8; break;
         case 0x2C: rx_size = 256; break;
         case 0xF0: tx_size = 1; break;
         case 0xF1: tx_size = 1; break;
         default:
            Log( "Unknown command 0x" + code.ToString( "X2" ) );
            return false;
      }

      Write( Frame( new byte[1] { (byte)~code } ) );

      if( rx_size != 0 )
      {
         byte[] answer = new byte[rx_size];
         Execute( code, null, answer );
         Log( "Command 0x" + code.ToString( "X2" ) + " sent " + rx_size + " bytes" );
         Write( Frame( answer ) );
         return ReadFrame( 1 ) != null;
      }

      byte[] data = ReadFrame( tx_size );
      if( data == null ) return false;
      byte status = Execute( code, data, null );
      Log( "Command 0x" + code.ToString( "X2" ) + ", status " + status );
      Write( Frame( new byte[1] { status } ) );

      if( code == 0xF0 || code == 0xF1 )
      {
         if( save_folder != null )
         {
            File.WriteAllBytes( Path.Combine( save_folder, "mcu_flash.bin" ), mcu_flash );
            File.WriteAllBytes( Path.Combine( save_folder, "data_flash.bin" ), data_flash );
         }
         return false;
      }
      return true;
   }

   private static int GetInt( byte[] buf, int offset )
   {
      return BitConverter.ToInt32( buf, offset );
   }

   private static void PutInt( byte[] buf, int offset, int val )
   {
      BitConverter.GetBytes( val ).CopyTo( buf, offset );
   }

   // LPC2368 sectors: 0-7 are 4 KB from 0, 8-21 are 32 KB from 0x8000, 22-27 are 4 KB from 0x78000
   private static int SectorStart( int n )
   {
      if( n < 8 ) return n * 0x1000;
      if( n < 22 ) return 0x8000 + ( n - 8 ) * 0x8000;
      return 0x78000 + ( n - 22 ) * 0x1000;
   }

   private static int SectorSize( int n )
   {
      return ( n >= 8 && n < 22 ) ? 0x8000 : 0x1000;
   }

   // 0 = done, 1 = refused
   private byte Execute( byte code, byte[] data, byte[] answer )
   {
      int addr, size;

      switch( code )
      {
         case 0x02:
            PutInt( answer, 0, pcb_ver );
            PutInt( answer, 4, ldr_ver );
            PutInt( answer, 8, sft_ver );
            return 0;

         case 0x20:
            if( data[0] > 27 ) return 1;
            for( int i = 0; i < SectorSize( data[0] ); i++ )
               mcu_flash[SectorStart( data[0] ) + i] = 0xFF;
            return 0;

         case 0x21:
            // Flash only clears bits
            addr = GetInt( data, 1 );
            if( data[0] > 27 || addr < SectorStart( data[0] ) || addr + 256 > SectorStart( data[0] ) + SectorSize( data[0] ) )
               return 1;
            for( int i = 0; i < 256; i++ )
               mcu_flash[addr + i] &= data[5 + i];
            return 0;

         case 0x22:
            mcu_read_addr = GetInt( data, 0 );
            return (byte)( ( mcu_read_addr < 0 || mcu_read_addr > memory_size - 256 ) ? 1 : 0 );

         case 0x23:
            Array.Copy( mcu_flash, mcu_read_addr, answer, 0, 256 );
            return 0;

         case 0x2A:
            addr = GetInt( data, 0 );
            size = GetInt( data, 4 );
            if( addr < 0 || size < 0 || size > 256 || addr > memory_size - size ) return 1;
            Array.Copy( data, 8, data_flash, addr, size );
            return 0;

         case 0x2B:
            dflash_read_addr = GetInt( data, 0 );
            dflash_read_size = GetInt( data, 4 );
            if( dflash_read_addr < 0 || dflash_read_size < 0 || dflash_read_size > 256 || dflash_read_addr > memory_size - dflash_read_size )
               return 1;
            return 0;

         case 0x2C:
            Array.Copy( data_flash, dflash_read_addr, answer, 0, dflash_read_size );
            return 0;
      }

      // 0xF0 disconnect, 0xF1 exit
      return 0;
   }

   public static void Main( String[] args )
   {
      CAtE1Device device = new CAtE1Device();
      if( args.Length == 3 )
      {
         device.pcb_ver = int.Parse( args[0] );
         device.ldr_ver = int.Parse( args[1] );
         device.sft_ver = int.Parse( args[2] );
      }
      device.log = Console.Out;
      device.save_folder = ".";
      device.Start();
      Console.WriteLine( "AT-E1 stand-in: S/N " + device.sn + ", board " + device.pcb_ver + ", loader " + device.ldr_ver +
                         ", software " + device.sft_ver + ", on " + CAtE1Device.link_name );
      Thread.Sleep( Timeout.Infinite );
   }
}
