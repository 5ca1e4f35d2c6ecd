/*
 * Runs the whole update from the window's button against a CAtE1Device and checks the program, the
 * version and the three configurations in its memories. Press calls the private button1_Click on
 * the test thread and returns the number of other forms a timer closed during the call. Lines
 * reads the window's list box through StartTests.Field.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// «Начать обновление» pressed in the real window, beside the instrument stand-in
public class UpdateTests
{
   // Presses the button as a click does; the message boxes that it shows are closed and counted
   static int Press( serial.Form1 form )
   {
      int boxes = 0;
      // A Forms timer ticks only while messages are being pumped. A modal box's loop pumps them,
      // so a box that appears during the click is closed within about 200 ms.
      Timer closer = new Timer();
      closer.Interval = 200;
      closer.Tick += ( sender, e ) =>
      {
         foreach( Form box in Application.OpenForms.Cast<Form>().Where( f => f != form ).ToArray() )
         {
            boxes++;
            box.Close();
         }
      };
      closer.Start();
      typeof( serial.Form1 ).GetMethod( "button1_Click", BindingFlags.NonPublic | BindingFlags.Instance ).Invoke( form, new object[] { form, EventArgs.Empty } );
      // Disposing stops the timer, so a late tick cannot count forms during a later press.
      closer.Dispose();
      return boxes;
   }

   static String[] Lines( serial.Form1 form )
   {
      return StartTests.Field<ListBox>( form, "listBox1" ).Items.Cast<String>().ToArray();
   }

   [Fact]
   public void UpdateWritesAllPartsAndCanRunAgain()
   {
      using( CAtE1Device device = new CAtE1Device() )
      using( serial.Form1 form = new serial.Form1() )
      {
         device.Start();
         for( int press = 1; press <= 2; press++ )
         {
            // Each press uses a different seed, so the second press also has to erase and rewrite
            // the memories instead of finding the first press's data there.
            Random random = new Random( press );
            random.NextBytes( device.mcu_flash );
            random.NextBytes( device.data_flash );

            Assert.Equal( 0, Press( form ) );

            Assert.False( form.UCom.is_connected );
            // The list box keeps earlier lines, so the count grows by 4 per press: 4 after the
            // first press and 8 after the second.
            Assert.Equal( 4 * press, Lines( form ).Count( line => line == "Операция успешно завершена" ) );

            byte[] program = File.ReadAllBytes( Path.Combine( StartTests.images, "ate_menu.bin" ) );
            Assert.Equal( program.Skip( 0x20000 ), device.mcu_flash.Skip( 0x20000 ).Take( program.Length - 0x20000 ) );
            Assert.Equal( 135, BitConverter.ToInt32( device.mcu_flash, 0x7D000 ) );

            int[] addrs = { 0x2C00, 0x23000, 0x43400 };
            for( int n = 0; n < 3; n++ )
            {
               byte[] cfg = File.ReadAllBytes( Path.Combine( StartTests.images, StartTests.files[n] ) );
               Assert.Equal( cfg, device.data_flash.Skip( addrs[n] ).Take( cfg.Length ) );
               // Each size is expected as an int 0x400 below its data, for example at 0x2800 for
               // the data at 0x2C00.
               Assert.Equal( cfg.Length, BitConverter.ToInt32( device.data_flash, addrs[n] - 0x400 ) );
            }
         }
      }
   }

   [Fact]
   public void NoInstrumentOrAnIncompatibleBoardIsRefused()
   {
      using( serial.Form1 form = new serial.Form1() )
      {
         // No device exists yet, so nothing answers and the press is expected to show one box.
         Assert.Equal( 1, Press( form ) );
         Assert.Equal( "Прибор не найден !", Lines( form ).Last() );

         using( CAtE1Device device = new CAtE1Device() )
         {
            // 500 is a board version that CUpdateConfig refuses, and memories left at all 0xFF
            // show that nothing was erased or written.
            device.pcb_ver = 500;
            device.Start();

            Assert.Equal( 1, Press( form ) );
            Assert.Equal( "Невозможно выполнить обновление !", Lines( form ).Last() );
            Assert.False( form.UCom.is_connected );
            Assert.True( device.mcu_flash.All( b => b == 0xFF ) && device.data_flash.All( b => b == 0xFF ) );
         }
      }
   }
}
