/*
 * Captures live event data from a USB camera through EVC, or replays a recorded .raw file, decodes
 * it with EventBase and shows the result as a 640x480 two-colour image. The constructor starts
 * three threads that share plain bool flags and no locks. thread_connect keeps opening the camera
 * until bOpened is set. thread_data reads camera or file bytes, can copy them to a raw file, and
 * decodes up to targetTime. When thread_view raises bDataRequest, thread_data copies the image and
 * sets bDataReady, and thread_view then paints it on the UI thread. Button handlers only set
 * bRunning, bPlaying or bStopping, and thread_data does the teardown.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Color = System.Drawing.Color;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace EBViewer
{
	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow : Window
	{
		#region RAW
		/// <summary>
		/// Recording stream. It is opened only by createRawFile when saving is on, so the write and
		/// close paths check bSaveToRaw before touching it.
		/// </summary>
		private FileStream wRawFs = null;
		private bool bSaveToRaw = false;
		private bool bPlayOnTime = false;
		private bool bSkipIntroduction = false;

		/// <summary>
		/// Labels for the playback speed combo box, in the same order as speedUnit.
		/// </summary>
		private string[] speedStr = { "1/1",
			"1/2",
			"1/5",
			"1/10",
			"1/20",
			"1/50"
		};
		/// <summary>
		/// Microseconds of stream time that targetTime moves forward per 100 ms of wall time during
		/// playback; for example "1/10" selects 10000, so one second of real time replays 0.1 s of
		/// recording.
		/// </summary>
		private ulong[] speedUnit = { 100000,
			50000,
			20000,
			10000,
			5000,
			2000
		};
		/// <summary>
		/// Matches the "1/1" entry: 100000 us per 100 ms tick is real-time replay.
		/// </summary>
		private ulong playSpeedUnit = 100000;
		private FileStream rRawFs = null;


		private void btn_saveFolder_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
			dlg.Description = "RAWファイルを保存するフォルダを指定して下さい";
			dlg.SelectedPath = tb_saveFolder.Text;

			if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				tb_saveFolder.Text = dlg.SelectedPath;
				tb_saveFolder.Select(tb_saveFolder.Text.Length, 0);
			}
		}

		/// <summary>
		/// GetBytes does not emit the byte-order mark, so each call writes only the UTF-8 bytes of
		/// s.
		/// </summary>
		static void AddText(FileStream fs, string s)
		{
			byte[] info = new UTF8Encoding(true).GetBytes(s);
			fs.Write(info, 0, info.Length);
		}

		/// <summary>
		/// Reads the checkbox again, so it decides saving for this capture even if the caller
		/// already set bSaveToRaw. A failed open clears bSaveToRaw, which makes writeRawFile and
		/// closeRawFile do nothing.
		/// </summary>
		private void createRawFile()
		{
			bSaveToRaw = (bool)cb_saveToRaw.IsChecked;
			if (bSaveToRaw == false)
			{
				return;
			}

			String folder;
			if (tb_saveFolder.Text.Length == 0)
			{
				// An empty folder box falls back to the user's Personal (documents) folder.
				folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\";
			}
			else
			{
				folder = tb_saveFolder.Text + @"\";
			}

			DateTime dTime = DateTime.Now;
			// The name only has minute resolution, so a second capture in the same minute becomes,
			// for example, 0315-1422_1.raw, then _2, and so on, until no file of that name exists.
			String fname = dTime.ToString("MMdd-HHmm") + ".raw";
			int i = 1;
			while (File.Exists(folder + fname))
			{
				fname = dTime.ToString("MMdd-HHmm") + String.Format("_{0}.raw", i++);
			}
			tb_saveFileName.Text = fname;
			try
			{
				wRawFs = new FileStream(folder + fname, FileMode.Create);
			}
			catch (Exception)
			{
				addLog("-E- RAWファイルを作成できません");
				bSaveToRaw = false;
				return;
			}

			// readHeader parses these "%" lines on replay. The "evt 3.0" line selects the decoder
			// format, the camera_integrator_name and serial_number values are read back after the
			// last space, and "% end" stops header parsing.
			AddText(wRawFs, "% camera_integrator_name " + makerStr + "\n");
			AddText(wRawFs, "% date " + dTime.ToString("yyyy-MM-dd HH:mm:ss") + "\n");
			AddText(wRawFs, "% evt 3.0\n");
			AddText(wRawFs, "% format EVT3; height = 480; width = 640" + "\n");
			AddText(wRawFs, "% generation 3.1" + "\n");
			AddText(wRawFs, "% geometry 640x480" + "\n");
			AddText(wRawFs, "% integrator_name " + makerStr + "\n");
			AddText(wRawFs, "% plugin_integrator_name SyteRa\n");
			AddText(wRawFs, "% plugin_name evc.dll\n");
			AddText(wRawFs, "% sensor_generation 3.1" + "\n");
			AddText(wRawFs, "% serial_number " + serialNumberStr + "\n");
			AddText(wRawFs, "% system_ID 40" + "\n");
			AddText(wRawFs, "% end" + "\n");
		}

		/// <summary>
		/// Takes the bytes exactly as ReadData returned them. After a write error the stream is
		/// closed, and CanWrite on a closed FileStream is false, so later calls skip writing.
		/// </summary>
		private void writeRawFile(byte[] data)
		{
			try
			{
				if ((bSaveToRaw) && wRawFs.CanWrite)
				{
					wRawFs.Write(data, 0, data.Length);
				}
			}
			catch (Exception)
			{
				// 書き込み中止
				wRawFs.Close();
				addLog("-E- RAWファイルに書き込めません");
			}
		}

		/// <summary>
		/// Relies on bSaveToRaw being true only after createRawFile opened wRawFs.
		/// </summary>
		private void closeRawFile()
		{
			if (bSaveToRaw)
			{
				wRawFs.Close();
			}
		}


		/// <summary>
		/// Setting SelectedIndex to 0 raises SelectionChanged, which sets playSpeedUnit to the
		/// real-time value.
		/// </summary>
		private void InitalizeDecode()
		{
			cb_playSpeed.Items.Clear();
			for (int i = 0; i < speedStr.Length; i++)
			{
				cb_playSpeed.Items.Add(speedStr[i]);
			}
			cb_playSpeed.SelectedIndex = 0;
		}

		private void cb_playOnTime_Click(object sender, RoutedEventArgs e)
		{
			bPlayOnTime = (bool)cb_playOnTime.IsChecked;
		}

		private void cb_playSpeed_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Maps the selected entry to its microsecond step through the parallel speedUnit
			// array.
			playSpeedUnit = speedUnit[cb_playSpeed.SelectedIndex];
		}

		private void cb_skipIntroduction_Click(object sender, RoutedEventArgs e)
		{
			bSkipIntroduction = (bool)cb_skipIntroduction.IsChecked;
		}

		/// <summary>
		/// Any exception while opening is swallowed and reported as false, and btn_open_Click then
		/// just returns.
		/// </summary>
		private bool openRaw(String fileName)
		{
			try
			{
				rRawFs = new FileStream(fileName, FileMode.Open);
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}

		private void closeRaw()
		{
			rRawFs.Close();
		}

		/// <summary>
		/// 0x20000 bytes (128 KiB) per read.
		/// </summary>
		private const int RAW_PLAY_BUFFER_SIZE = 0x20000;
		/// <summary>
		/// Returns the byte count actually read. The buffer is trimmed to that count so addRawData
		/// never sees stale tail bytes, and 0 at end of file is what thread_data treats as the end
		/// of playback.
		/// </summary>
		private int readRaw(out byte[] rawBuffer)
		{
			int getSize = 0;
			if (rRawFs.CanRead)
			{
				rawBuffer = new byte[RAW_PLAY_BUFFER_SIZE];
				getSize = rRawFs.Read(rawBuffer, 0, rawBuffer.Length);
				if (rawBuffer.Length != getSize)
				{
					Array.Resize(ref rawBuffer, getSize);
				}
			}
			else
			{
				rawBuffer = new byte[0];
			}

			return getSize;
		}

		/// <summary>
		/// Reads one header line byte by byte and returns it without the newline. A first byte
		/// other than '%' is pushed back, so the first event byte is not lost, and an empty string
		/// is returned. Each byte is cast to char, so multibyte text arrives as separate
		/// characters.
		/// </summary>
		private String getStringFS(FileStream fs)
		{
			String str = "";
			int b = fs.ReadByte();

			// EOFチェック
			if (b == -1)
			{
				return str;
			}

			char c = (char)b;
			if (c != '%')
			{
				// ヘッダーではないので1つ戻してリターン
				fs.Position = fs.Position - 1;
				return str;
			}
			str += "%";

			// 改行までを文字列とする
			while ((b = fs.ReadByte()) != -1)
			{
				c = (char)b;
				if (c == '\n')
				{
					break;
				}
				str += c.ToString();
			}

			return str;
		}

		/// <summary>
		/// Logs every header line until an empty string (no '%' line or end of file) or a line
		/// containing "end". A format line resets the decoder, so the last one found wins. The
		/// serial number and maker read here replace the live camera values used by later
		/// recordings.
		/// </summary>
		private bool readHeader()
		{
			bool rx = true;

			while (rx)
			{
				String headerString = getStringFS(rRawFs);

				addLog(headerString);

				// ヘッダー終端エラー防止
				if (headerString.Length == 0)
				{
					rx = false;
				}else if (headerString.Contains("end"))
				{
					rx = false;
				}

				// evt 3.0 認識
				if (headerString.Contains("evt 3.0"))
				{
					ev.resetDecoder(EventBase.FMT_EVT30);
				}
				else if (headerString.Contains("evt 2.1"))
				{
					ev.resetDecoder(EventBase.FMT_EVT21);
				}
				else if (headerString.Contains("evt 2.0"))
				{
					ev.resetDecoder(EventBase.FMT_EVT20);
				}
				else if (headerString.Contains("serial_number"))
				{
					// Takes the text after the last space, for example "% serial_number X123"
					// gives "X123".
					serialNumberStr = headerString.Substring(headerString.LastIndexOf(" ")+1);
				}
				else if (headerString.Contains("camera_integrator_name"))
				{
					makerStr = headerString.Substring(headerString.LastIndexOf(" ")+1);
				}
			}

			// RAWファイルを順再生する場合、1s後にターゲットをセット
			// この値が無いとpurgeEvent()削除データ不正となる
			targetTime = 1000000;

			// RAW順再生する場合、データ入力と無関係なので待たないようにする
			dt_curr = DateTime.Now;

			// The existing lines above seed targetTime at 1 s of stream time and restart the
			// wall-clock anchor, so thread_data paces replay from the moment the file is opened.
			return true;
		}
		#endregion

		#region VIEW
		/// <summary>
		/// Matches the 640x480 geometry that createRawFile writes into the header.
		/// </summary>
		private const int IMG_VIEW_WIDTH = 640;
		private const int IMG_VIEW_HEIGHT = 480;
		/// <summary>
		/// Handshake with thread_data. thread_view sets bDataRequest; thread_data fills copiedImage
		/// only while bDataReady is false, then sets it; thread_view clones the image and clears
		/// both flags.
		/// </summary>
		private bool bDataRequest = false;
		private bool bDataReady = false;
		private byte[,] copiedImage = new byte[IMG_VIEW_HEIGHT, IMG_VIEW_WIDTH];

		/// <summary>
		/// Default 32-bit ARGB bitmap, whose memory layout is what BitmapSource.Create reads as
		/// Bgra32 below.
		/// </summary>
		private Bitmap bmp_view = new Bitmap(IMG_VIEW_WIDTH, IMG_VIEW_HEIGHT);
		/// <summary>
		/// Labels for the frame rate combo box, in the same order as frameRateSleep.
		/// </summary>
		private string[] frameRateStr = { "1 fps",
			"2 fps",
			"5 fps",
			"10 fps",
			"15 fps"
		};
		/// <summary>
		/// Milliseconds thread_view sleeps after each frame it hands to the UI; 66 ms gives about
		/// 15 fps. Painting and waiting for data add to it, so the real rate can only be lower.
		/// </summary>
		int[] frameRateSleep = { 1000,
			500,
			200,
			100,
			 66
		};
		/// <summary>
		/// InitializeView selecting index 0 overwrites this through SelectionChanged, and
		/// load_inifile may change it again.
		/// </summary>
		private int frameRateIndex = 2;

		private void InitializeView()
		{
			for (int i = 0; i < frameRateStr.Length; i++)
			{
				cb_frameRate.Items.Add(frameRateStr[i]);
			}
			cb_frameRate.SelectedIndex = 0;

			// 初期画像生成
			clearView();
		}

		/// <summary>
		/// Paints every pixel white, then wraps the locked pixel buffer in a BitmapSource. The size
		/// is Stride * Height, 2560 * 480 = 1228800 bytes for 640 pixels of 4 bytes. The finally
		/// block unlocks the bits only after Create has read them.
		/// </summary>
		private void clearView()
		{
			Color color_white = Color.FromArgb(0xff, 0xff, 0xff, 0xff);
			for (int y = 0; y < IMG_VIEW_HEIGHT; y++)
			{
				for (int x = 0; x < IMG_VIEW_WIDTH; x++)
				{
					bmp_view.SetPixel(x, y, color_white);
				}
			}

			BitmapData bmpdata = bmp_view.LockBits(new System.Drawing.Rectangle(0, 0, bmp_view.Width, bmp_view.Height), ImageLockMode.ReadOnly, bmp_view.PixelFormat);
			try
			{
				// System.Windows.Media.Imaging.BitmapSourceクラスのオブジェクトを生成する
				BitmapSource bitmap_source =
				   BitmapSource.Create(
					  bmpdata.Width, bmpdata.Height,
					  bmp_view.HorizontalResolution, bmp_view.VerticalResolution,
					  System.Windows.Media.PixelFormats.Bgra32, null,
					  bmpdata.Scan0, bmpdata.Stride * bmpdata.Height, bmpdata.Stride);

				img_view.Source = bitmap_source;
			}
			finally
			{
				bmp_view.UnlockBits(bmpdata);
			}
		}

		private void cb_frameRate_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Ignores -1, which would index past frameRateSleep in thread_view.
			if (cb_frameRate.SelectedIndex >= 0)
			{
				frameRateIndex = cb_frameRate.SelectedIndex;
			}
		}

		/// <summary>
		/// Runs until the window closes. It polls every 100 ms while idle, every 1 ms while waiting
		/// for thread_data, and at the chosen frame rate once a frame is sent.
		/// </summary>
		private void thread_view()
		{
			while (bClosing == false)
			{
				// カメラ未接続時に再生を許可する
				if (bRunning || bPlaying)
				{
					if (bDataRequest)
					{
						if (bDataReady)
						{
							// The UI delegate draws from its own copy, since the data thread may
							// refill copiedImage as soon as both flags are cleared.
							byte[,] viewImage = (byte[,])copiedImage.Clone();
							bDataRequest = false;
							bDataReady = false;

							// 非同期でGUIにイベント書き込みを依頼
							Dispatcher.BeginInvoke(
								DispatcherPriority.Background,
								new Action(
									delegate
									{
										Color color_white = Color.FromArgb(0xff, 0xff, 0xff, 0xff);
										Color color_dark_blue = Color.FromArgb(0xff, 0x1E, 0x25, 0x34);
										Color color_medium_blue = Color.FromArgb(0xff, 0x40, 0x7E, 0xC8);

										for (int y = 0; y < IMG_VIEW_HEIGHT; y++)
										{
											for (int x = 0; x < IMG_VIEW_WIDTH; x++)
											{
												byte val = viewImage[y, x];
												// Positive and negative pixels get the two event colours;
												// any other value is drawn white.
												if (val == EventBase.ATTR_POSITIVE)
												{
													bmp_view.SetPixel(x, y, color_dark_blue);
												}
												else if (val == EventBase.ATTR_NEGATIVE)
												{
													bmp_view.SetPixel(x, y, color_medium_blue);
												}
												else
												{
													bmp_view.SetPixel(x, y, color_white);
												}
											}
										}

										BitmapData bmpdata = bmp_view.LockBits(new System.Drawing.Rectangle(0, 0, bmp_view.Width, bmp_view.Height), ImageLockMode.ReadOnly, bmp_view.PixelFormat);
										try
										{
											// System.Windows.Media.Imaging.BitmapSourceクラスのオブジェクトを生成する
											BitmapSource bitmap_source =
												BitmapSource.Create(
													bmpdata.Width, bmpdata.Height,
													bmp_view.HorizontalResolution, bmp_view.VerticalResolution,
													System.Windows.Media.PixelFormats.Bgra32, null,
													bmpdata.Scan0, bmpdata.Stride * bmpdata.Height, bmpdata.Stride);

											img_view.Source = bitmap_source;
										}
										finally
										{
											bmp_view.UnlockBits(bmpdata);
										}
									}));
							// Paces frames no matter how long the queued paint takes on the UI
							// thread.
							Thread.Sleep(frameRateSleep[frameRateIndex]);
						}
						else
						{
							Thread.Sleep(1);
						}
					}
					else
					{
						// Asks thread_data for a frame; the 1 ms sleeps poll until bDataReady
						// appears.
						bDataRequest = true;
						Thread.Sleep(1);
					}
				}
				else
				{
					Thread.Sleep(100);
				}
			}
		}
		#endregion

		#region INIFILE
		/// <summary>
		/// Must run after InitializeView and InitalizeDecode, because stored strings are matched
		/// against the combo items' text. An empty or unmatched value leaves the current selection
		/// unchanged.
		/// </summary>
		private void load_inifile()
		{
			// 再生
			string str = ini.getValueString("view", "frame_rate");
			if (str.Length > 0)
			{
				for (int i = 0; i < cb_frameRate.Items.Count; i++)
				{

					if (str.Equals(cb_frameRate.Items[i].ToString()))
					{
						cb_frameRate.SelectedIndex = i;
						break;
					}
				}
			}
			// 保存
			str = ini.getValueString("view", "saveToRaw");
			// Only the exact string "yes" turns a flag on; a missing key or any other value turns
			// it off. This value only sets the checkbox, which createRawFile reads at each start.
			cb_saveToRaw.IsChecked = (str.Equals("yes")) ? true : false;
			str = ini.getValueString("view", "saveFolder");
			tb_saveFolder.Text = str;
			str = ini.getValueString("view", "playOnTime");
			bPlayOnTime = (str.Equals("yes")) ? true : false;
			cb_playOnTime.IsChecked = bPlayOnTime;
			str = ini.getValueString("view", "skipIntroduction");
			bSkipIntroduction = (str.Equals("yes")) ? true : false;
			cb_skipIntroduction.IsChecked = bSkipIntroduction;
			str = ini.getValueString("view", "playSpeed");
			if (str.Length > 0)
			{
				for (int i = 0; i < cb_playSpeed.Items.Count; i++)
				{

					if (str.Equals(cb_playSpeed.Items[i].ToString()))
					{
						cb_playSpeed.SelectedIndex = i;
						break;
					}
				}
			}
		}

		/// <summary>
		/// Writes the same keys and the same text forms that load_inifile matches on.
		/// </summary>
		private void save_inifile()
		{
			// 再生
			ini.setValueString("view", "frame_rate", cb_frameRate.SelectedItem.ToString());
			ini.setValueString("view", "saveToRaw", (bool)cb_saveToRaw.IsChecked ? "yes" : "no");
			ini.setValueString("view", "saveFolder", tb_saveFolder.Text);
			ini.setValueString("view", "playOnTime", (bool)cb_playOnTime.IsChecked ? "yes" : "no");
			ini.setValueString("view", "skipIntroduction", (bool)cb_skipIntroduction.IsChecked ? "yes" : "no");
			ini.setValueString("view", "playSpeed", cb_playSpeed.SelectedItem.ToString());
		}
		#endregion

		private IniFile ini = new IniFile("EBViewer");

		// EVM
		private EVC evc = new EVC();
		/// <summary>
		/// Starts in EVT 3.0; both the start and open handlers reset to this format again.
		/// </summary>
		private EventBase ev = new EventBase(EventBase.FMT_EVT30);
		/// <summary>
		/// Wall-clock anchor that thread_data moves forward in 100 ms steps to pace targetTime.
		/// </summary>
		private DateTime dt_curr = DateTime.Now;

		// カメラ情報
		private string makerStr;
		private string productStr;
		private string serialNumberStr;

		// スレッド
		private Thread th_connect;
		private Thread th_data;
		private Thread th_view;

		/// <summary>
		/// Combo boxes are filled before load_inifile so saved selections can match. The three
		/// empty while loops spin until each new thread reports IsAlive.
		/// </summary>
		public MainWindow()
		{
			InitializeComponent();
			Loaded += Window_Loaded;
			InitializeView();
			InitalizeDecode();

			// inifile
			load_inifile();

			// New threads are foreground by default, so the process keeps running until all three
			// loops see bClosing and return.
			th_connect = new Thread(thread_connect);
			th_connect.Priority = System.Threading.ThreadPriority.BelowNormal;
			th_connect.Start();

			th_data = new Thread(thread_data);
			th_data.Priority = System.Threading.ThreadPriority.Normal;
			th_data.Start();

			th_view = new Thread(thread_view);
			th_view.Priority = System.Threading.ThreadPriority.BelowNormal;
			th_view.Start();

			while (th_connect.IsAlive == false);
			while (th_data.IsAlive == false);
			while (th_view.IsAlive == false);
		}

		/// <summary>
		/// Setting bClosing ends all three thread loops; thread_data then stops the camera and
		/// closes the recording if a capture was still running.
		/// </summary>
		private void MainWindow_Closed(object sender, EventArgs e)
		{
			bClosing = true;
			save_inifile();
		}

		private void btn_about_Click(object sender, RoutedEventArgs e)
		{
			AboutDialog dlg = new AboutDialog();
			dlg.Owner = Window.GetWindow(this);
			dlg.tb_build.Text = tb_build.Text;
			dlg.ShowDialog();
		}

		#region LOG
		/// <summary>
		/// Safe to call from any thread, because the text box is only touched inside the queued UI
		/// delegate. The call returns before the text is appended.
		/// </summary>
		private void addLog(String s)
		{
			Dispatcher.BeginInvoke(
				DispatcherPriority.Background,
				new Action(
					delegate
					{
						tb_log.Text += s + "\n";
						tb_log.ScrollToEnd();
					}));
		}

		private void btn_clearLog_Click(object sender, RoutedEventArgs e)
		{
			tb_log.Text = "";
		}
		#endregion

		#region BUTTON
		/// <summary>
		/// Shared with the background threads without locks. bRunning marks a live capture,
		/// bPlaying a file replay, bStopping a teardown request for thread_data, and bSkipped
		/// whether the intro skip already happened.
		/// </summary>
		bool bRunning = false;
		bool bStopping = false;
		bool bPlaying = false;
		bool bSkipped = false;
		/// <summary>
		/// Stream time in microseconds up to which thread_data decodes and paces.
		/// </summary>
		ulong targetTime = 0;

		/// <summary>
		/// Camera start, decoder reset and raw file creation all happen before bRunning is set, so
		/// thread_data never reads from a device that is not started. The Stop button is enabled
		/// even though Start failures return early.
		/// </summary>
		private void btn_start_Click(object sender, RoutedEventArgs e)
		{
			bSaveToRaw = (bool)cb_saveToRaw.IsChecked;

			if (!evc.Start())
			{
				addLog("-E- カメラをスタートできません");
				return;
			}

			// decoder reset
			ev.resetDecoder(EventBase.FMT_EVT30);

			createRawFile();

			dt_curr = DateTime.Now;
			targetTime = 0;
			bSkipped = false;
			btn_start.IsEnabled = false;
			btn_open.IsEnabled = false;
			btn_stop.IsEnabled = true;
			bRunning = true;
		}

		/// <summary>
		/// Opens the file and leaves the stream positioned just after the header, where the event
		/// bytes begin. The decoder is reset to EVT 3.0 first so that a header with no format line
		/// still decodes as EVT 3.0.
		/// </summary>
		private void btn_open_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
			dlg.FileName = "";
			dlg.Title = "RAWファイルを指定してください";
			dlg.Filter = "RAW (*.raw)|*.raw";
			dlg.RestoreDirectory = true;
			dlg.CheckFileExists = true;
			if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				if (!openRaw(dlg.FileName))
				{
					return;
				}

			}
			else
			{
				return;
			}

			// decoder reset
			ev.resetDecoder(EventBase.FMT_EVT30);

			if (!readHeader())
			{
				return;
			}

			dt_curr = DateTime.Now;
			bSkipped = false;
			btn_start.IsEnabled = false;
			btn_open.IsEnabled = false;
			btn_stop.IsEnabled = true;
			bPlaying = true;
		}

		/// <summary>
		/// For replay it only raises bStopping and lets thread_data close the file. For capture it
		/// also stops the device and closes USB, which makes thread_connect reconnect.
		/// </summary>
		private void btn_stop_Click(object sender, RoutedEventArgs e)
		{
			btn_stop.IsEnabled = false;
			// Read before bStopping is raised: thread_data clears bRunning when it sees bStopping.
			bool bCapturing = bRunning;
			bStopping = bCapturing || bPlaying;

			// Waits until thread_data has seen bStopping and cleared bRunning, so the camera is not
			// stopped and closed while ReadData is in use.
			Thread.Sleep(100);
			while (bCapturing && bRunning)
			{
				Thread.Sleep(1);
			}
			if (bCapturing)
			{
				if (!evc.Stop())
				{
					addLog("-E- カメラを停止できません");
					return;
				}
				close_camera();
				bOpened = false;
			}
		}
		#endregion

		#region KEY
		/// <summary>
		/// Marks every key as handled so the attached text box cannot be edited from the keyboard.
		/// </summary>
		private void tb_inhibit_all_keys(object sender, System.Windows.Input.KeyEventArgs e)
		{
			e.Handled = true;
		}
		#endregion

		#region TIMER
		bool bClosing = false;
		bool bOpened = false;

		/// <summary>
		/// Retries open_camera once a second while disconnected, and checks again once a second
		/// after connecting, until the window closes.
		/// </summary>
		void thread_connect()
		{
			while (!bClosing)
			{
				if (!bOpened)
				{
					if (open_camera())
					{
						bOpened = true;
					}
					else
					{
						Thread.Sleep(1000);
					}
				}
				else
				{
					Thread.Sleep(1000);
				}
			}
		}

		/// <summary>
		/// Opens USB, reads maker, product, speed and serial number, then connects. Any failing
		/// step returns false and the whole sequence is retried a second later. The Start and Stop
		/// buttons are enabled only after Connect succeeds.
		/// </summary>
		private bool open_camera()
		{
			if (!evc.UsbOpen())
			{
				return false;
			}
			addLog("-I- Usb_Open()");

			if (!evc.GetDeviceInfo(out makerStr, out productStr))
			{
				addLog("-I- Get_DeviceInfo() failed");
				return false;
			}
			addLog("-I- Get_DeviceInfo()");
			addLog("maker   : " + makerStr);
			addLog("product : " + productStr);

			int speed;
			if (!evc.GetSpeed(out speed))
			{
				addLog("-I- Get_Speed() failed");
				return false;
			}
			addLog("-I- Get_Speed()");
			// A speed value outside the three known constants logs nothing.
			switch (speed)
			{
				case EVC.LOW_SPEED: addLog("Device connected in Low-Speed"); break;
				case EVC.FULL_SPEED: addLog("Device connected in Full-Speed"); break;
				case EVC.HIGH_SPEED: addLog("Device connected in High-Speed"); break;
			}

			if (!evc.GetSerialNumber(out serialNumberStr))
			{
				addLog("-I- GetSerialNumber() failed");
				return false;
			}
			addLog("-I- GetSerialNumber()");
			addLog("SerialNumber : " + serialNumberStr);

			if (!evc.Connect())
			{
				addLog("-I- Connect() failed");
				return false;
			}
			addLog("-I- Connect()");
			Dispatcher.BeginInvoke(
				DispatcherPriority.Background,
					new Action(
						delegate
						{
							btn_start.IsEnabled = true;
							btn_stop.IsEnabled = true;
						}));

			return true;
		}

		/// <summary>
		/// The button changes are queued on the UI thread, because this runs from worker threads as
		/// well as the Stop handler.
		/// </summary>
		private void close_camera()
		{
			evc.UsbClose();
			addLog("-I- Close()");
			Dispatcher.BeginInvoke(
				DispatcherPriority.Background,
					new Action(
						delegate
						{
							btn_start.IsEnabled = false;
							btn_stop.IsEnabled = false;
						}));
		}

		/// <summary>
		/// Formats microseconds, zero-padding the lower parts only when a larger unit is present.
		/// 1234567 gives "1s 234ms 567us", 1000007 gives "1s 007us" (no ms part when it is zero),
		/// 5007 gives "5ms 007us" and 42 gives "42us".
		/// </summary>
		private String getTimeStr(ulong t)
		{
			string retStr="";
			int sec=0,msec=0;
			if (t>=1000_000)
			{
				sec = (int)(t / 1000_000);
				retStr = sec.ToString()+"s ";
				t -= (ulong)sec * 1000_000;
			}
			if (t >= 1000)
			{
				msec = (int)(t / (ulong)1000);
				if (sec > 0)
				{
					retStr = retStr + String.Format("{0:D3}", msec) + "ms ";
				}
				else
				{
					retStr = retStr + msec.ToString() + "ms ";
				}
				t -= (ulong)msec * 1000;
			}
			if ((sec>0)||(msec>0))
			{
				retStr = retStr + String.Format("{0:D3}", t) + "us";
			}
			else
			{
				retStr = retStr + t.ToString() + "us";
			}

			return retStr;
		}

		/// <summary>
		/// Each loop pass advances the pacing clock, refills the decoder when it is empty, decodes,
		/// serves image requests and runs any requested teardown, in that order.
		/// </summary>
		void thread_data()
		{
			byte[] data;

			while (!bClosing)
			{
				// カメラ未接続時に再生を許可する
				if (((bOpened && bRunning) || bPlaying))
				{
					TimeSpan ts = (DateTime.Now - dt_curr);

					// running if time elapsed
					if (bRunning && ts.TotalSeconds >= 0.1)
					{
						// Adding 100 ms to dt_curr instead of setting it to now avoids drift.
						// After a long stall, the target catches up one 100000 us step per loop
						// pass.
						dt_curr += new TimeSpan(0, 0, 0, 0, 100);
						targetTime += 100000;
					}

					if (bPlaying)
					{
						// A "*" marks that decoding is more than one step behind the target time.
						if (ev.currTime < targetTime - playSpeedUnit)
						{
							Dispatcher.BeginInvoke(
								DispatcherPriority.Background,
								new Action(
									delegate
									{
										tb_status.Text = getTimeStr(targetTime) + "*";
									}));
						}
						if (ev.currTime > targetTime + playSpeedUnit)
						{
							Dispatcher.BeginInvoke(
								DispatcherPriority.Background,
								new Action(
									delegate
									{
										tb_status.Text = getTimeStr(targetTime);
									}));
						}

						// playing if time elapsed
						if (ts.TotalSeconds >= 0.1)
						{
							dt_curr += new TimeSpan(0, 0, 0, 0, 100);
							targetTime += playSpeedUnit;
						}
					}

					// New data is fed only once the decoder has used up what it already holds.
					if (!ev.isDataAvail())
					{
						if (bRunning)
						{
							// A read failure closes the device and raises bStopping, so the
							// teardown below runs in this same pass, and clearing bOpened lets
							// thread_connect reconnect.
							if (!evc.ReadData(out data))
							{
								close_camera();
								// キャプチャを終了し、thread_connectに再接続させる
								bOpened = false;
								bStopping = true;
								Dispatcher.BeginInvoke(
									DispatcherPriority.Background,
										new Action(
											delegate
											{
												addLog("ReadData() failed");
											}));
							}
							else if (data.Length != 0)
							{
								writeRawFile(data);
								ev.addRawData(data);
							}
							else
							{
								// EVMから取得できるデータがなければ待機
								Thread.Sleep(100);
							}
						}
						if (bPlaying)
						{
							byte[] d;
							// End of file raises bStopping, so replay stops by itself.
							if (readRaw(out d) == 0)
							{
								// データ取り終えたら停止
								bStopping = true;
							}
							else
							{
								ev.addRawData(d);
							}
						}
					}

					// decode till targetTime
					if (ev.isDataAvail())
					{
						// With play-on-time off, decodeUntilTime has no time limit and decodes
						// everything buffered.
						ulong t = bPlayOnTime ? targetTime : ulong.MaxValue;
						// When this returns true the thread pauses 50 ms. With skip-introduction
						// on, the first true result moves targetTime to the decoded time, so
						// replay continues from there instead of waiting through the gap.
						if (ev.decodeUntilTime(t, EventBase.POL_BOTH))
						{
							Thread.Sleep(50);

							if (bSkipIntroduction && !bSkipped)
							{
								bSkipped = true;
								targetTime = ev.currTime;
							}
						}
					}

					// request to update image
					if (bDataRequest && !bDataReady)
					{
						// read current image
						ev.moveImage(copiedImage);

						// remove too old events
						ev.purgeEvent();
						bDataReady = true;

						// The decoded time is shown only while it is no more than 100 ms (100000
						// us) past the target.
						if (ev.currTime < targetTime + 100000)
						{
							// display current event time
							Dispatcher.BeginInvoke(
								DispatcherPriority.Background,
									new Action(
										delegate
										{
											tb_status.Text = getTimeStr(ev.currTime);
										}));
						}
					}

					// Clearing bRunning here is what releases the wait loop in btn_stop_Click.
					// Start is re-enabled only while the camera is still open, while Open is
					// always re-enabled.
					if (bStopping)
					{
						if (bPlaying)
						{
							closeRaw();
						}
						bRunning = false;
						bPlaying = false;
						bStopping = false;
						closeRawFile();

						// GUIを操作可能にする
						Dispatcher.BeginInvoke(
							DispatcherPriority.Background,
								new Action(
									delegate
									{
										if (bOpened)
										{
											btn_start.IsEnabled = true;
										}
										btn_open.IsEnabled = true;
									}));
					}
				}
				else
				{
					// カメラ未接続時はスレッド停止
					Thread.Sleep(100);
				}
			}

			// ウィンドウを閉じた時、キャプチャ中ならカメラを停止しRAWファイルを閉じる
			if (bRunning)
			{
				// Reached only after bClosing, when a live capture was never stopped through the
				// Stop button.
				evc.Stop();
				close_camera();
				closeRawFile();
			}
		}
		#endregion

		/// <summary>
		/// Adds a separator and an item with command id MF_MYMENU to the window's system menu.
		/// Choosing it arrives as WM_SYSCOMMAND in hwndSourceHook.
		/// </summary>
		private void Window_Loaded(System.Object sender, System.Windows.RoutedEventArgs e)
		{
			// ウィンドウのハンドルを取得
			IntPtr hWnd = new WindowInteropHelper(this).Handle;
			// bRevert = false returns the window menu for editing instead of resetting it.
			IntPtr hMenu = GetSystemMenu(hWnd, false);
			AppendMenu(hMenu, MF_SEPARATOR, 0, null);
			AppendMenu(hMenu, MF_STRING, MF_MYMENU, "EB Viewerについて");
		}

		/// <summary>
		/// The hook can only be added once the HWND exists, which is why it is registered here and
		/// not in the constructor.
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			// 親クラスの処理を呼ぶ
			base.OnSourceInitialized(e);

			// ウィンドウのハンドルを取得
			this.hwndSource =
				PresentationSource.FromVisual(this) as HwndSource;

			if (this.hwndSource != null)
			{
				// フックを登録する
				hwndSource.AddHook(this.hwndSourceHook);
			}
		}
		private const uint MF_BYCOMMAND = 0x00000000;
		private const uint MF_STRING = 0x00000000;
		private const uint MF_SEPARATOR = 0x00000800;

		private const uint WM_SYSCOMMAND = 0x0112;
		/// <summary>
		/// Command id for the added system menu item; hwndSourceHook compares wParam against it.
		/// </summary>
		private const uint MF_MYMENU = 100;

		[DllImport("USER32.DLL")]
		private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
		[DllImport("USER32.DLL")]
		private static extern bool AppendMenu
			(IntPtr hMenu, uint uFlags, uint uIDNewItem, string lpNewItem);

		private HwndSource hwndSource;

		/// <summary>
		/// Opens the same About dialog as the button. It never sets handled, so every message,
		/// including this one, still reaches the default processing.
		/// </summary>
		IntPtr hwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			// MF_MYMENUがクリックされたら
			if (msg == WM_SYSCOMMAND && wParam.ToInt32() == MF_MYMENU)
			{
				// ダイアログを表示する
				AboutDialog dlg = new AboutDialog();
				dlg.Owner = Window.GetWindow(this);
				dlg.tb_build.Text = tb_build.Text;
				dlg.ShowDialog();
			}
			return IntPtr.Zero;
		}
	}
}
