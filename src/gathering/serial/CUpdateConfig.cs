/*
 * Holds the settings for a firmware update: which board and loader versions are accepted, the new
 * software version, the reset and updater flags, and the names of embedded resources to load. Each
 * Init method reads one named resource from the running assembly into a byte array and its size
 * field. Callers read those fields after a 0 return, and 1 signals failure. The PLD method reuses
 * one buffer, so each call replaces the configuration loaded before.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;

public class CUpdateConfig
{
   public byte debug_level;

   /// <summary>
   /// Lists searched by IsCompatiblePcb and IsCompatibleLdr; both lists include 0.
   /// </summary>
   private int[] pcb_versions;
   private int[] ldr_versions;

   // Новая версия 
   public int new_sft_version;
 
   // параметры управления процессом обновления
   public Boolean request_reset_adv_user_settings;
   public Boolean request_reset_user_settings;

   public Boolean enduser_updater;

   public String mcu_prog_file_name;
   public String pld_cfg1_file_name;
   public String pld_cfg2_file_name;
   public String pld_cfg3_file_name;

   /// <summary>
   /// Stays null until UpdateMcuProgInit allocates it.
   /// </summary>
   public byte[] mcu_prog_data;
   public int mcu_prog_data_size;
   /// <summary>
   /// Shared by all three PLD configurations, so it holds only the latest UpdatePldCfgInit result.
   /// </summary>
   public byte[] pld_cfg_data;
   public int pld_cfg_data_size;

   public CUpdateConfig()
   {
      debug_level = 0;

      // Совместимые платы
      pcb_versions = new int[ 4 ]{0, 700, 171, 172};
      // Совместимые загрузчики
      ldr_versions = new int[ 5 ]{0, 100, 105, 151, 152};
      // Новая версия
      new_sft_version = 135;

      request_reset_adv_user_settings = false;
      request_reset_user_settings = false;
      enduser_updater = true;

      mcu_prog_file_name = "ate_menu.bin";
      mcu_prog_data = null;
      mcu_prog_data_size = 0;

      // Новые имена и соотв-е файлы
      pld_cfg1_file_name = "ap_e1_800.rbf";
      pld_cfg2_file_name = "ap_e1_jit_1310.rbf";
      pld_cfg3_file_name = "ap_e1_osc_100.rbf";

      pld_cfg_data = null;
      pld_cfg_data_size = 0;
   }

   // True если плата совместима с текущей версией
   public Boolean IsCompatiblePcb( int _val )
   {
      // Exact match only: 171 returns true, 170 returns false.
      foreach( int v in pcb_versions )
      {
         if( _val == v )
            return true;
      }

      return false;
   }

   // True если загрузчик совместим с текущей версией
   public Boolean IsCompatibleLdr( int _val )
   {
      foreach( int v in ldr_versions )
      {
         if( _val == v )
            return true;
      }

      return false;
   }

   public byte UpdateMcuProgInit()
   {
      int i, file_length;
      Stream stream;
      bool error_flag;

      String fname = mcu_prog_file_name;

      try
      {
         // A missing resource gives a null stream, so the Length access throws and the method
         // returns 1.
         stream = Assembly.GetExecutingAssembly().GetManifestResourceStream( fname );
         file_length = (int)stream.Length;

         mcu_prog_data_size = file_length;
         mcu_prog_data = new byte[mcu_prog_data_size];

         Debug.WriteLine( "File opened, total bytes count = " + file_length );

         // Reads one byte at a time for the full length the stream reports.
         for( i = 0; i != mcu_prog_data_size; i++ )
         {
            mcu_prog_data[i] = (byte) stream.ReadByte();
         }

         stream.Close();

         error_flag = false;
      }
      catch( Exception e )
      {
         Debug.WriteLine( "Error accessing resource, "+e.Message );
         error_flag = true;
      }

      // 0 means the data loaded, 1 means an exception was caught.
      if( error_flag == true )
         return 1;

      return 0;
   }

   public byte UpdatePldCfgInit( byte _cfg_n )
   {
      int i, file_length;
      String fname = null;
      Stream stream;
      bool error_flag;

      // Only 1, 2 and 3 select a name. Any other value leaves fname null, so the lookup throws and
      // the method returns 1.
      switch( _cfg_n )
      {
         case 1:  fname = pld_cfg1_file_name; break;
         case 2:  fname = pld_cfg2_file_name; break;
         case 3:  fname = pld_cfg3_file_name; break;
      }

      try
      {
         stream = Assembly.GetExecutingAssembly().GetManifestResourceStream( fname );
         file_length = (int)stream.Length;

         pld_cfg_data_size = file_length;
         pld_cfg_data = new byte[pld_cfg_data_size];

         Debug.WriteLine( "File opened, total bytes count = " + file_length );

         for( i = 0; i != pld_cfg_data_size; i++ )
         {
            pld_cfg_data[i] = (byte) stream.ReadByte();
         }

         stream.Close();

         error_flag = false;
      }
      catch( Exception e )
      {
         Debug.WriteLine( "Error accessing resource, "+e.Message );
         error_flag = true;
      }

      if( error_flag == true )
         return 1;

      return 0;
   }
}
