/*
 * Checks the window's first state, and checks that CUpdateConfig loads its embedded images and
 * lists of accepted versions, comparing each image byte for byte with the file in the source
 * folder. The images path climbs four folders from the test binaries, so it relies on the build
 * output sitting that deep. UpdateTests reuses Field and both arrays.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The tests share one display and one pseudo-terminal link: one at a time
[assembly: CollectionBehavior( DisableTestParallelization = true )]

public class StartTests
{
   public static String images = Path.GetFullPath( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "../../../../src/gathering/serial" ) );

   /// <summary>
   /// files[n - 1] is the image expected for configuration n, so this order decides which file
   /// belongs to which number.
   /// </summary>
   public static String[] files = { "ap_e1_800.rbf", "ap_e1_jit_1310.rbf", "ap_e1_osc_100.rbf" };

   public static T Field<T>( object obj, String name )
   {
      // If the name is not a non-public instance field of the object's own type, GetField gives
      // null and the call throws NullReferenceException.
      return (T)obj.GetType().GetField( name, BindingFlags.NonPublic | BindingFlags.Instance ).GetValue( obj );
   }

   [Fact]
   public void WindowWelcomesWithTheNewVersionAndKeepsAllPartsChecked()
   {
      using( serial.Form1 form = new serial.Form1() )
      {
         Assert.Contains( "до версии xxx.yyy.135", Field<ListBox>( form, "listBox1" ).Items.Cast<String>() );

         // OnClick is protected, so it is reached through reflection. A click on a checked
         // CheckBox normally unchecks it, and the test expects each box to still be checked
         // afterwards.
         MethodInfo click = typeof( CheckBox ).GetMethod( "OnClick", BindingFlags.NonPublic | BindingFlags.Instance );
         foreach( String name in new String[] { "checkBox1", "checkBox2", "checkBox3", "checkBox4" } )
         {
            CheckBox box = Field<CheckBox>( form, name );
            click.Invoke( box, new object[] { EventArgs.Empty } );
            Assert.True( box.Checked, name );
         }
      }
   }

   [Fact]
   public void ConfigLoadsTheEmbeddedImages()
   {
      CUpdateConfig config = new CUpdateConfig();

      Assert.Equal( 0, config.UpdateMcuProgInit() );
      Assert.Equal( File.ReadAllBytes( Path.Combine( images, "ate_menu.bin" ) ), config.mcu_prog_data );
      Assert.Equal( config.mcu_prog_data.Length, config.mcu_prog_data_size );

      for( byte n = 1; n <= 3; n++ )
      {
         Assert.Equal( 0, config.UpdatePldCfgInit( n ) );
         Assert.Equal( File.ReadAllBytes( Path.Combine( images, files[n - 1] ) ), config.pld_cfg_data );
         Assert.Equal( config.pld_cfg_data.Length, config.pld_cfg_data_size );
      }
      // Only the numbers 1 to 3 have images, so 4 is expected to fail with 1.
      Assert.Equal( 1, config.UpdatePldCfgInit( 4 ) );
   }

   [Fact]
   public void ConfigAcceptsOnlyListedBoardsAndLoaders()
   {
      CUpdateConfig config = new CUpdateConfig();

      Assert.True( config.IsCompatiblePcb( 171 ) );
      Assert.False( config.IsCompatiblePcb( 500 ) );
      Assert.True( config.IsCompatibleLdr( 151 ) );
      Assert.False( config.IsCompatibleLdr( 500 ) );
   }
}
