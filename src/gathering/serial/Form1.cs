/*
 * A Windows Forms front end that finds the device over CUCom and checks its board and loader
 * versions. It then writes each part the user ticked: the firmware through CUpdateMcuFlash, and up
 * to three configuration images through CUpdateDataFlash. Each part creates its own CUpdateConfig
 * to load its image, runs the Start, Step-loop and Finish sequence, and maps the completed steps
 * onto progressBar1. All parts share the single UCom connection that OnUpdate opens and closes,
 * and results go to listBox1 and message boxes. Trace output from the helper objects goes to the
 * debugger through three handlers.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace serial
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public partial class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button button1;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.Button button3;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.ListBox listBox1;
      /// <summary>
      /// Read once at start-up for the debug level, end-user mode, the version in the welcome text
      /// and the compatibility checks; the update methods create their own instances.
      /// </summary>
      private CUpdateConfig UpdateConfig;
      private System.Windows.Forms.CheckBox checkBox1;
      private System.Windows.Forms.CheckBox checkBox2;
      private System.Windows.Forms.CheckBox checkBox3;
      private System.Windows.Forms.CheckBox checkBox4;
      private System.Windows.Forms.Button button4;
      /// <summary>
      /// The connection handed to every update helper; OnUpdate connects it before all parts and
      /// disconnects it after them.
      /// </summary>
      public CUCom UCom;

		/// <summary>
		/// If anything throws before init_done is set, the finally block disposes the half-built
		/// form before the exception leaves the constructor.
		/// </summary>
		public Form1()
		{
         Boolean init_done = false;

         try
         {
            InitializeComponent();

            UpdateConfig = new CUpdateConfig();
            UCom = new CUCom();
            UCom.messenger.WriteLineHandler += new DWriteLineHandler( OnUComTracer );
            UCom.messenger.mode = UpdateConfig.debug_level;

            // In end-user mode all four parts are ticked, and AutoCheck false stops clicks from
            // unticking them, so every part is written.
            if( UpdateConfig.enduser_updater == true )
            {
               checkBox1.Checked = true;
               checkBox1.AutoCheck = false;
               checkBox2.Checked = true;
               checkBox2.AutoCheck = false;
               checkBox3.Checked = true;
               checkBox3.AutoCheck = false;
               checkBox4.Checked = true;
               checkBox4.AutoCheck = false;
            }

            // Print welcome message
            PrintWelcomeMessage();

            init_done = true;
         }
         finally
         {
            if( ! init_done ) base.Dispose( true );
         }
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
         this.components = new System.ComponentModel.Container();
         this.button1 = new System.Windows.Forms.Button();
         this.listBox1 = new System.Windows.Forms.ListBox();
         this.timer1 = new System.Windows.Forms.Timer(this.components);
         this.button2 = new System.Windows.Forms.Button();
         this.button3 = new System.Windows.Forms.Button();
         this.progressBar1 = new System.Windows.Forms.ProgressBar();
         this.checkBox1 = new System.Windows.Forms.CheckBox();
         this.checkBox2 = new System.Windows.Forms.CheckBox();
         this.checkBox3 = new System.Windows.Forms.CheckBox();
         this.checkBox4 = new System.Windows.Forms.CheckBox();
         this.button4 = new System.Windows.Forms.Button();
         this.SuspendLayout();
         // 
         // button1
         // 
         this.button1.Location = new System.Drawing.Point(372, 139);
         this.button1.Name = "button1";
         this.button1.Size = new System.Drawing.Size(109, 45);
         this.button1.TabIndex = 0;
         this.button1.Text = "Начать обновление";
         this.button1.UseVisualStyleBackColor = true;
         this.button1.Click += new System.EventHandler(this.button1_Click);
         // 
         // listBox1
         // 
         this.listBox1.FormattingEnabled = true;
         this.listBox1.HorizontalScrollbar = true;
         this.listBox1.ItemHeight = 16;
         this.listBox1.Location = new System.Drawing.Point(12, 12);
         this.listBox1.Name = "listBox1";
         this.listBox1.Size = new System.Drawing.Size(341, 404);
         this.listBox1.TabIndex = 2;
         // 
         // button2
         // 
         this.button2.Location = new System.Drawing.Point(372, 335);
         this.button2.Name = "button2";
         this.button2.Size = new System.Drawing.Size(109, 23);
         this.button2.TabIndex = 3;
         this.button2.UseVisualStyleBackColor = true;
         this.button2.Visible = false;
         this.button2.Click += new System.EventHandler(this.button2_Click);
         // 
         // button3
         // 
         this.button3.Location = new System.Drawing.Point(372, 364);
         this.button3.Name = "button3";
         this.button3.Size = new System.Drawing.Size(109, 23);
         this.button3.TabIndex = 4;
         this.button3.UseVisualStyleBackColor = true;
         this.button3.Visible = false;
         this.button3.Click += new System.EventHandler(this.button3_Click);
         // 
         // progressBar1
         // 
         this.progressBar1.Location = new System.Drawing.Point(12, 425);
         this.progressBar1.Name = "progressBar1";
         this.progressBar1.Size = new System.Drawing.Size(495, 25);
         this.progressBar1.TabIndex = 10;
         // 
         // checkBox1
         // 
         this.checkBox1.AutoSize = true;
         this.checkBox1.Location = new System.Drawing.Point(372, 15);
         this.checkBox1.Name = "checkBox1";
         this.checkBox1.Size = new System.Drawing.Size(140, 21);
         this.checkBox1.TabIndex = 11;
         this.checkBox1.Text = "Микропрограмма";
         this.checkBox1.UseVisualStyleBackColor = true;
         // 
         // checkBox2
         // 
         this.checkBox2.AutoSize = true;
         this.checkBox2.Location = new System.Drawing.Point(372, 42);
         this.checkBox2.Name = "checkBox2";
         this.checkBox2.Size = new System.Drawing.Size(135, 21);
         this.checkBox2.TabIndex = 12;
         this.checkBox2.Text = "Конфигурация 1";
         this.checkBox2.UseVisualStyleBackColor = true;
         // 
         // checkBox3
         // 
         this.checkBox3.AutoSize = true;
         this.checkBox3.Location = new System.Drawing.Point(372, 69);
         this.checkBox3.Name = "checkBox3";
         this.checkBox3.Size = new System.Drawing.Size(135, 21);
         this.checkBox3.TabIndex = 13;
         this.checkBox3.Text = "Конфигурация 2";
         this.checkBox3.UseVisualStyleBackColor = true;
         // 
         // checkBox4
         // 
         this.checkBox4.AutoSize = true;
         this.checkBox4.Location = new System.Drawing.Point(372, 96);
         this.checkBox4.Name = "checkBox4";
         this.checkBox4.Size = new System.Drawing.Size(135, 21);
         this.checkBox4.TabIndex = 14;
         this.checkBox4.Text = "Конфигурация 3";
         this.checkBox4.UseVisualStyleBackColor = true;
         // 
         // button4
         // 
         this.button4.Location = new System.Drawing.Point(372, 393);
         this.button4.Name = "button4";
         this.button4.Size = new System.Drawing.Size(109, 23);
         this.button4.TabIndex = 5;
         this.button4.UseVisualStyleBackColor = true;
         this.button4.Visible = false;
         this.button4.Click += new System.EventHandler(this.button4_Click);
         // 
         // Form1
         // 
         this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.ClientSize = new System.Drawing.Size(519, 462);
         this.Controls.Add(this.checkBox4);
         this.Controls.Add(this.checkBox3);
         this.Controls.Add(this.checkBox2);
         this.Controls.Add(this.checkBox1);
         this.Controls.Add(this.progressBar1);
         this.Controls.Add(this.button4);
         this.Controls.Add(this.button3);
         this.Controls.Add(this.button2);
         this.Controls.Add(this.listBox1);
         this.Controls.Add(this.button1);
         this.Name = "Form1";
         this.Text = "Updater";
         this.Activated += new System.EventHandler(this.Form1_Activated);
         this.ResumeLayout(false);
         this.PerformLayout();

		}
		#endregion

      // Welcome message
      public void PrintWelcomeMessage()
      {
         // Clear output window
         listBox1.Items.Clear();
         listBox1.Items.Add( "Добро пожаловать !" );
         listBox1.Items.Add( "==================" );
         listBox1.Items.Add( "Эта программа поможет Вам выполнить" );
         listBox1.Items.Add( "обновление микропрограммного" );
         listBox1.Items.Add( "обеспечения приборов серии AT-E1" );
         listBox1.Items.Add( "до версии xxx.yyy." + UpdateConfig.new_sft_version );
         listBox1.Items.Add( "=================" );
         listBox1.Items.Add( "Выполните следующие операции: " );
         listBox1.Items.Add( "1. Подключите прибор к компьютеру " );
         listBox1.Items.Add( "2. Включите прибор " );
         listBox1.Items.Add( "3. Войдите в режим обновления ПО " );
         listBox1.Items.Add( "4. Нажмите кнопку <<Начать обновление>> " );
      }

      // Handle for UCom tracer
      public void OnUComTracer( String str )
      {
         // The prefix marks the source in debug output: three '=' for the link, two for either
         // flash helper.
         Debug.WriteLine( "===" + str );
      }

      // Handle for UpdateMcuFlash memory tracer
      public void OnUpdateMcuFlashTracer( String str )
      {
         Debug.WriteLine( "==" + str );
      }

      // Handle for UpdateDataFlash tracer
      public void OnUpdateDataFlashTracer( String str )
      {
         Debug.WriteLine( "==" + str );
      }

      private void button1_Click(object sender, System.EventArgs e)
      {
         OnUpdate();
      }

      private void button2_Click(object sender, System.EventArgs e)
      {
      }

      private void button3_Click(object sender, System.EventArgs e)
      {
      }

      private void button8_Click(object sender, System.EventArgs e)
      {

      }

      // Обновление прибора: поиск, проверка версий, запись отмеченных частей
      private void OnUpdate()
      {
         int pcb_ver = 0, ldr_ver = 0, sft_ver = 0;
         byte ret;

         listBox1.Items.Add( "Поиск прибора..." );
         listBox1.Refresh();

         // A nonzero result means no device was found; this path returns without calling
         // UComDisconnect, unlike the later failure path.
         if( UCom.UComConnect() != 0 )
         {
            listBox1.Items.Add( "Прибор не найден !" );
            MessageBox.Show( "Прибор не найден !", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand );
            return;
         }

         unsafe
         {
            // The query writes the three versions through pointers into these locals, so this
            // block needs unsafe code enabled; device_sn is read from UCom afterwards.
            ret = UCom.CmdGetDeviceInfo( &pcb_ver, &ldr_ver, &sft_ver );
         }

         // The versions are logged before the check below, so the user sees them even when the
         // update is refused; they print as 0 if the query did not fill them.
         listBox1.Items.Add( "Прибор S/N " + UCom.device_sn );
         listBox1.Items.Add( "Версия платы: " + pcb_ver );
         listBox1.Items.Add( "Версия загрузчика: " + ldr_ver );
         listBox1.Items.Add( "Версия ПО: " + sft_ver );

         if( ( ret != 0 ) || ( ! UpdateConfig.IsCompatiblePcb( pcb_ver ) ) || ( ! UpdateConfig.IsCompatibleLdr( ldr_ver ) ) )
         {
            listBox1.Items.Add( "Невозможно выполнить обновление !" );
            UCom.UComDisconnect();
            MessageBox.Show( "Невозможно выполнить обновление !", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand );
            return;
         }

         // Parts run in a fixed order, firmware and then configurations 1 to 3. Each part reports
         // its own failure and does not stop the next one.
         if( checkBox1.Checked ) OnMcuFlashUpdate();
         if( checkBox2.Checked ) OnDataFlashUpdate( 1 );
         if( checkBox3.Checked ) OnDataFlashUpdate( 2 );
         if( checkBox4.Checked ) OnDataFlashUpdate( 3 );

         // A single disconnect after all parts, since they share the link.
         UCom.UComDisconnect();
      }

      /// <summary>
      /// ret carries through the whole method. A failed image load, Start, Step or Finish leaves it
      /// nonzero, which skips both flag writes and ends in the failure message.
      /// </summary>
      private void OnMcuFlashUpdate()
      {
         Boolean activate_flag = true;
         CUpdateMcuFlash UpdateMcuFlash;
         byte ret;

         // This local instance hides the field, so the image and settings come from a fresh
         // configuration object.
         CUpdateConfig UpdateConfig = new CUpdateConfig();
         ret = UpdateConfig.UpdateMcuProgInit();

         ///////////////////////////////////////////////////////////////////////////
         // Обновление микропрограммы
         UpdateMcuFlash = new CUpdateMcuFlash();
         UpdateMcuFlash.UCom = UCom; // Привязываем интерфейс
         UpdateMcuFlash.messenger.WriteLineHandler += new DWriteLineHandler( OnUpdateMcuFlashTracer );
         UpdateMcuFlash.messenger.mode = UpdateConfig.debug_level;

         if( ret == 0 )
         {
            // Validate, print 
            listBox1.Items.Add( "Выполняется запись микропрограммы..." );
            listBox1.Refresh();

            ret = UpdateMcuFlash.Start( UpdateConfig.mcu_prog_data, UpdateConfig.mcu_prog_data_size );
            if( ret == 0 )
            {
               // Progress counts verified steps: with 3 total steps and 1 remaining, the bar shows
               // 2 of 3.
               progressBar1.Maximum = UpdateMcuFlash.steps_total;
               int steps_remains = UpdateMcuFlash.steps_remains;
               while( steps_remains > 0 )
               {
                  ret = UpdateMcuFlash.Step();
                  steps_remains = UpdateMcuFlash.steps_remains;
                  progressBar1.Value = UpdateMcuFlash.steps_total-steps_remains;
                  // Breaks only after the bar is updated, so the display shows how far the write
                  // got before the error.
                  if( ret != 0 ) break;
               }

               if( ret != 0 )
               {
                  listBox1.Items.Add( "Ошибка передачи данных !" );
                  MessageBox.Show( "Ошибка передачи данных !", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand );
               }
               else
                  ret = UpdateMcuFlash.Finish( UpdateConfig.new_sft_version );
            }
         }
         ///////////////////////////////////////////////////////////////////////////

         ///////////////////////////////////////////////////////////////////////////
         // Обновление data flash
         // Запоминаем информацию для запуска программы
         // с флеш памяти
         {
            CUpdateDataFlash UpdateDataFlash;

            UpdateDataFlash = new CUpdateDataFlash();
            UpdateDataFlash.UCom = UCom; // Привязываем интерфейс
            UpdateDataFlash.messenger.WriteLineHandler += new DWriteLineHandler( OnUpdateDataFlashTracer );
            // Level 2 turns on every trace line in CUpdateDataFlash, whatever debug_level is set
            // to.
            UpdateDataFlash.messenger.mode = 2;

            // activate_flag is true, so a flag is written only when its setting is true. After a
            // failed flag write ret is nonzero, so the second flag is skipped.
            if( ( ret == 0 ) && ( UpdateConfig.request_reset_adv_user_settings == activate_flag ) )
            {
               ret = UpdateDataFlash.SetFlag1( CUpdateDataFlash.CFlagType.FLAG_RESET_REQUEST );
            }
            if( ( ret == 0 ) && ( UpdateConfig.request_reset_user_settings == activate_flag ) )
            {
               ret = UpdateDataFlash.SetFlag2( CUpdateDataFlash.CFlagType.FLAG_RESET_REQUEST );
            }
            if( ret == 0 )
            {
               listBox1.Items.Add( "Операция успешно завершена" );
            }
            else {
               listBox1.Items.Add( "Невозможно выполнить обновление !" );
               MessageBox.Show( "Невозможно выполнить обновление !", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand );
            }
         }
         ///////////////////////////////////////////////////////////////////////////
      }

      /// <summary>
      /// Only full success returns early. A failed image load, Start, Step or Finish falls through
      /// to the shared failure message at the end.
      /// </summary>
      private void OnDataFlashUpdate( byte _cfg_n )
      {
         CUpdateDataFlash UpdateDataFlash;
         byte ret;
         int steps_remains;

         // Prepare pld configuration
         CUpdateConfig UpdateConfig = new CUpdateConfig();
         // The same _cfg_n selects the image loaded here and the flash region passed to Start and
         // Finish.
         ret = UpdateConfig.UpdatePldCfgInit( _cfg_n );

         ///////////////////////////////////////////////////////////////////////////
         // Обновление конфигурации
         UpdateDataFlash = new CUpdateDataFlash();
         UpdateDataFlash.UCom = UCom; // Привязываем интерфейс
         UpdateDataFlash.messenger.WriteLineHandler += new DWriteLineHandler( OnUpdateDataFlashTracer );
         UpdateDataFlash.messenger.mode = 2;

         if( ret == 0 )
         {
            // Validate, print 
            listBox1.Items.Add( "Выполняется запись конфигурации " + _cfg_n + "..." );
            listBox1.Refresh();

            int file_sz = UpdateConfig.pld_cfg_data_size;
            ret = UpdateDataFlash.Start( UpdateConfig.pld_cfg_data, file_sz, _cfg_n );
            if( ret == 0 )
            {
               progressBar1.Maximum = UpdateDataFlash.steps_total;
               steps_remains = UpdateDataFlash.steps_remains;
               while( steps_remains > 0 )
               {
                  ret = UpdateDataFlash.Step();
                  steps_remains = UpdateDataFlash.steps_remains;
                  progressBar1.Value = UpdateDataFlash.steps_total-steps_remains;
                  if( ret != 0 ) break;
               }

               if( ret != 0 )
               {
                  listBox1.Items.Add( "Ошибка передачи данных !" );
                  MessageBox.Show( "Ошибка передачи данных !", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand );
               }
               else
               {
                  // Validation done, make special mark
                  if( UpdateDataFlash.Finish( (uint)file_sz, _cfg_n ) == 0 )
                  {
                     listBox1.Items.Add( "Операция успешно завершена" );
                     return;
                  }
               }
            }
         }

         listBox1.Items.Add( "Невозможно выполнить обновление !" );
         MessageBox.Show( "Невозможно выполнить обновление !", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand );
         ///////////////////////////////////////////////////////////////////////////
      }


      /// <summary>
      /// Reads an image file from a fixed path and sends it to the device with the CmdPldCfg
      /// commands instead of data flash, then logs the status the device returns; the results go
      /// only to debug output.
      /// </summary>
      private void OnPldConfig()
      {
         FileStream fs;
         int file_length = 0;
         Byte[] pld_cfg = null;
         int bytes_remains;
         int i;
         Byte ret;
         Byte ans;
         Boolean er_flag;
         int block_sz;
         int buf_ptr;

         String fname = "e:\\RenmeLio\\IAR\\Ate_pc\\3_At\\Pld\\ap_e1_560.rbf";
         if( File.Exists( fname ) )
         {
            fs = File.Open( fname, FileMode.Open );
            Debug.WriteLine( "File opened, total bytes count=" + fs.Length );
            BinaryReader rd = new BinaryReader( fs );
            file_length = (int)fs.Length;
            if( file_length > 0 )
            {
               // Allocate buffer
               Debug.WriteLine( "Data bytes count=" + file_length );
               pld_cfg = new Byte[file_length];
               try
               {
                  i = 0;
                  while( i != file_length )
                  {
                     pld_cfg[i] = rd.ReadByte();
                     i = i + 1;
                  }
               }
               catch( Exception ex )
               {
                  Debug.WriteLine( "File IO error" );
                  Debug.WriteLine( ex.Message );
               }
               rd.Close();
               fs.Close();
            }
            else
               Debug.WriteLine( "Error, data not found" );
         }
         else
            Debug.WriteLine( "File not present" );

         if( pld_cfg == null ) return;

         // Activate
         UCom.CmdPldCfgStart();

         // Blocks shrink only at the end: 600 bytes go as 256, 256 and 88, which takes the
         // remaining count to zero and ends the loop.
         block_sz = 256;

         // Start transfer cgf
         Byte[] tx_data = new Byte[512];

         bytes_remains = file_length;
         buf_ptr = 0;
         er_flag = false;
         // The loop also stops after the first block whose write returns nonzero.
         do
         {
            if( bytes_remains < block_sz )
               block_sz = bytes_remains;

            // Get block
            Array.Copy( pld_cfg, buf_ptr, tx_data, 0, block_sz );

            ret = UCom.CmdPldCfgWriteBlock( tx_data, block_sz );
            Debug.WriteLine( "Block write status=" + ret );
            if( ret != 0 )
               er_flag = true;
            buf_ptr = buf_ptr + block_sz;

            // Decrease remaining bytes count
            bytes_remains = bytes_remains - block_sz;
         }
         while( ( bytes_remains != 0 ) && ( er_flag == false ) );

         // Get answer
         unsafe
         {
            // The status is requested whether or not a block failed, so the log shows the device's
            // answer in both cases.
            UCom.CmdPldCfgStatus( &ans );
         }
         Debug.WriteLine( "Configuration status=" + ans );
      }

      private void button4_Click(object sender, System.EventArgs e)
      {
      }

      private void Form1_Activated(object sender, System.EventArgs e)
      {
         // Repaints the form each time it becomes active.
         Refresh();
      }

	}
}
