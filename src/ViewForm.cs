/*
 * An image viewer window that builds a list of paths from a file, a folder, a dropped URL or a
 * dropped bitmap, and shows one entry at a time with zoom, pan, rotation and fit modes. Setting
 * curIndex drives each change of image: it takes the bitmap from a small most-recently-used cache
 * or loads it, rotates and lays it out, updates the title and schedules a repaint. After that
 * repaint, FetchBitmap starts a low-priority thread that preloads a neighbouring file; the thread
 * signals workReadComplete and then marshals FetchEnd onto the UI thread, which caches the result
 * and chains the next preload. Options are read from an XML file next to the executable at
 * construction and written back when the window closes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using System.Net;
using PeldeNo;
using System.Xml;
using System.Xml.Serialization;

namespace ZallaNia
{
	public class ViewForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Paths being browsed, or a URL or label for non-file sources; curIndex indexes this list.
		/// </summary>
		protected System.Collections.ArrayList files;
		/// <summary>
		/// BitmapCache entries ordered most recent first, kept to at most cacheMax entries by
		/// AddCache.
		/// </summary>
		protected System.Collections.ArrayList bmpCache;
		protected int cacheMax = 5;
		/// <summary>
		/// How many positions ahead of curIndex FetchBitmap searches for an uncached file.
		/// </summary>
		protected int fetchCount = 2;
		/// <summary>
		/// Preload direction: IndexInc and IndexDec move it by one and clamp it to the range -1..1.
		/// </summary>
		protected int fetchDirec = 1;
		protected BitmapCache curBmp = null;
		/// <summary>
		/// Reduced copy of the current bitmap, at most 800 px on its longer side, drawn instead of
		/// the full bitmap while dragging; it is disposed whenever the image changes.
		/// </summary>
		protected System.Drawing.Bitmap curBmpSmall = null;
		/// <summary>
		/// Rendered info overlay for the current bitmap, built lazily during painting and dropped
		/// when the image or the font settings change.
		/// </summary>
		protected System.Drawing.Bitmap curBmpInfo;
		/// <summary>
		/// Top-left corner of the drawn image in client coordinates; it can be negative when the
		/// image is larger than the window.
		/// </summary>
		protected System.Drawing.Point curPos;
		protected float curZoom = 1.0f;
		/// <summary>
		/// Cleared by ChangeFullScreen so OnPaintBackground skips drawing while the window bounds
		/// change.
		/// </summary>
		protected bool enableRedraw = true;
		protected System.Drawing.Rectangle normalWindowSize;
		/// <summary>
		/// Set by the curIndex setter and consumed by OnPaintBackground, so preloading only starts
		/// after the new image has been painted.
		/// </summary>
		protected bool drawAfterFetch = false;
		/// <summary>
		/// Backing field for infoVisible, the auto-show state of the overlay; the On option
		/// bypasses it.
		/// </summary>
		protected bool infoVisible_buf = false;
		protected string titleText;
		protected ViewForm.DraggingMode dragging = ViewForm.DraggingMode.None;
		protected enum DraggingMode
		{
			None, Left, Right
		}
		/// <summary>
		/// Mouse position at button press; with dragPrevPos and dragPrevZoom it anchors pan and
		/// zoom to the state at the start of the drag.
		/// </summary>
		protected System.Drawing.Point dragPos;
		protected System.Drawing.Point dragPrevPos;
		protected float dragPrevZoom;

		private System.Windows.Forms.ContextMenu contextMenu;
		private System.Windows.Forms.MenuItem menuSize;
		private System.Windows.Forms.MenuItem menuQuority;
		private System.Windows.Forms.MenuItem menuFullScreenSeparator;
		private System.Windows.Forms.MenuItem menuSSOption;
		private System.Windows.Forms.MenuItem menuBrowseSeparator;
		private System.Windows.Forms.MenuItem menuSizeNormal;
		private System.Windows.Forms.MenuItem menuSizeFit;
		private System.Windows.Forms.MenuItem menuSizeLargerFit;
		private System.Windows.Forms.MenuItem menuSizeRightFit;
		private System.Windows.Forms.MenuItem menuSizeLeftFit;
		private System.Windows.Forms.MenuItem menuSSStart;
		private System.Windows.Forms.MenuItem menuSSPause;
		private System.Windows.Forms.MenuItem menuSSShuffle;
		private System.Windows.Forms.MenuItem menuSSRepeat;
		private System.Windows.Forms.MenuItem menuSSTime;
		private System.Windows.Forms.MenuItem menuExit;
		private System.Windows.Forms.MenuItem menuQuorityHigh;
		private System.Windows.Forms.MenuItem menuFullScreen;
		private System.Windows.Forms.MenuItem menuZoomSeparator;
		private System.Windows.Forms.MenuItem menuNext;
		private System.Windows.Forms.MenuItem menuBrowse;
		private System.Windows.Forms.MenuItem menuBack;
		protected Options options;
		/// <summary>
		/// Worker that preloads one file, created anew by each FetchBitmap call.
		/// </summary>
		protected System.Threading.Thread workThread;
		/// <summary>
		/// Signaled when no preload is running; FetchBitmap resets it before starting the worker
		/// and FetchEnd sets it again.
		/// </summary>
		protected System.Threading.ManualResetEvent workComplete;
		private System.Windows.Forms.MenuItem menuQuorityLow;
		private System.Windows.Forms.MenuItem menuQuorityMiddle;
		private System.Windows.Forms.MenuItem menuInfo;
		private System.Windows.Forms.MenuItem menuInfoFontSeparator;
		private System.Windows.Forms.MenuItem menuInfoOn;
		private System.Windows.Forms.MenuItem menuInfoAuto;
		private System.Windows.Forms.MenuItem menuInfoFont;
		private System.Windows.Forms.MenuItem menuInfoShadowColor;
		private System.Windows.Forms.MenuItem menuDeleteSeparator;
		private System.Windows.Forms.MenuItem menuDelete;
		private System.Windows.Forms.MenuItem menuShuffle;
		private System.Windows.Forms.MenuItem menuZoom;
		private System.Windows.Forms.MenuItem menuZoom100;
		private System.Windows.Forms.MenuItem menuZoom50;
		private System.Windows.Forms.MenuItem menuZoom200;
		private System.Windows.Forms.MenuItem menuRotate;
		private System.Windows.Forms.MenuItem menuRotateRight;
		private System.Windows.Forms.MenuItem menuRotateLeft;
		/// <summary>
		/// Signaled once the worker has assigned fetchBmp; GetCache blocks on it when the requested
		/// path is still being loaded.
		/// </summary>
		protected System.Threading.ManualResetEvent workReadComplete;
		protected System.Windows.Forms.Cursor cursorRotateLeft;
		protected System.Windows.Forms.Cursor cursorRotateRight;
		protected int curIndex_buf;
		/// <summary>
		/// Path the worker is loading or last loaded; FetchBitmap clears it to "" before choosing
		/// the next one.
		/// </summary>
		protected string fetchPath;
		protected BitmapCache fetchBmp;

		public ViewForm()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();

			// Icon is read from a resource embedded alongside this type.
			this.Icon = new System.Drawing.Icon(this.GetType(), "App.ico");

			files = new System.Collections.ArrayList();
			options = new Options();
			infoVisible = false;

			// ビューを強制的に再描画させるためのおまじない
			this.ResizeRedraw = true;

			// 暫定的に
			curBmp = new BitmapCache();
			bmpCache = new ArrayList();
			// Starts signaled so the first FetchBitmap call finds no preload running.
			workComplete = new ManualResetEvent(true);
			workReadComplete = new ManualResetEvent(false);

			// カーソルを読み込む
			cursorRotateLeft = new Cursor(this.GetType(), "CursorRotateLeft.cur");
			Cursor.Current = cursorRotateLeft;

			// オプションの復帰
			LoadOption();

			// 画像パスの検査
			if (Environment.GetCommandLineArgs().Length > 1)
			{
				// Only the first argument is used, as a file or folder path.
				string[] args = Environment.GetCommandLineArgs();
				SetFileName(args[1]);
			}

			if (Environment.GetCommandLineArgs().Length == 1)
			{
				// With no arguments, the desktop image from Taltedor is shown as a single-entry
				// list.
				ShowDesktopImage();
			}
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region コンポーネント デザイナで生成されたコード
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。
		/// このメソッドの内容をコード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.contextMenu = new System.Windows.Forms.ContextMenu();
			this.menuSSStart = new System.Windows.Forms.MenuItem();
			this.menuSSPause = new System.Windows.Forms.MenuItem();
			this.menuSSOption = new System.Windows.Forms.MenuItem();
			this.menuSSShuffle = new System.Windows.Forms.MenuItem();
			this.menuSSRepeat = new System.Windows.Forms.MenuItem();
			this.menuSSTime = new System.Windows.Forms.MenuItem();
			this.menuFullScreenSeparator = new System.Windows.Forms.MenuItem();
			this.menuFullScreen = new System.Windows.Forms.MenuItem();
			this.menuZoomSeparator = new System.Windows.Forms.MenuItem();
			this.menuZoom = new System.Windows.Forms.MenuItem();
			this.menuZoom50 = new System.Windows.Forms.MenuItem();
			this.menuZoom100 = new System.Windows.Forms.MenuItem();
			this.menuZoom200 = new System.Windows.Forms.MenuItem();
			this.menuRotate = new System.Windows.Forms.MenuItem();
			this.menuRotateRight = new System.Windows.Forms.MenuItem();
			this.menuRotateLeft = new System.Windows.Forms.MenuItem();
			this.menuSize = new System.Windows.Forms.MenuItem();
			this.menuSizeNormal = new System.Windows.Forms.MenuItem();
			this.menuSizeFit = new System.Windows.Forms.MenuItem();
			this.menuSizeLargerFit = new System.Windows.Forms.MenuItem();
			this.menuSizeRightFit = new System.Windows.Forms.MenuItem();
			this.menuSizeLeftFit = new System.Windows.Forms.MenuItem();
			this.menuQuority = new System.Windows.Forms.MenuItem();
			this.menuQuorityLow = new System.Windows.Forms.MenuItem();
			this.menuQuorityMiddle = new System.Windows.Forms.MenuItem();
			this.menuQuorityHigh = new System.Windows.Forms.MenuItem();
			this.menuInfo = new System.Windows.Forms.MenuItem();
			this.menuInfoOn = new System.Windows.Forms.MenuItem();
			this.menuInfoAuto = new System.Windows.Forms.MenuItem();
			this.menuInfoFontSeparator = new System.Windows.Forms.MenuItem();
			this.menuInfoFont = new System.Windows.Forms.MenuItem();
			this.menuInfoShadowColor = new System.Windows.Forms.MenuItem();
			this.menuBrowseSeparator = new System.Windows.Forms.MenuItem();
			this.menuBrowse = new System.Windows.Forms.MenuItem();
			this.menuShuffle = new System.Windows.Forms.MenuItem();
			this.menuNext = new System.Windows.Forms.MenuItem();
			this.menuBack = new System.Windows.Forms.MenuItem();
			this.menuDeleteSeparator = new System.Windows.Forms.MenuItem();
			this.menuDelete = new System.Windows.Forms.MenuItem();
			this.menuExit = new System.Windows.Forms.MenuItem();

			this.contextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						 this.menuSSStart,
																						 this.menuSSPause,
																						 this.menuSSOption,
																						 this.menuFullScreenSeparator,
																						 this.menuFullScreen,
																						 this.menuZoomSeparator,
																						 this.menuZoom,
																						 this.menuRotate,
																						 this.menuSize,
																						 this.menuQuority,
																						 this.menuInfo,
																						 this.menuBrowseSeparator,
																						 this.menuBrowse,
																						 this.menuExit});
			this.contextMenu.Popup += new System.EventHandler(this.contextMenu_Popup);
			// 
			// menuSSStart
			// 
			this.menuSSStart.Index = 0;
			this.menuSSStart.Text = "スライドショー開始(&S)";
			this.menuSSStart.Visible = false;

			// 
			// menuSSPause
			// 
			this.menuSSPause.Index = 1;
			this.menuSSPause.Text = "スライドショー一時停止・再開(&P)";
			this.menuSSPause.Visible = false;

			// 
			// menuSSOption
			// 
			this.menuSSOption.Index = 2;
			this.menuSSOption.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.menuSSShuffle,
																					   this.menuSSRepeat,
																					   this.menuSSTime});
			this.menuSSOption.Text = "スライドショーオプション(&O)";
			this.menuSSOption.Visible = false;

			// 
			// menuSSShuffle
			// 
			this.menuSSShuffle.Index = 0;
			this.menuSSShuffle.Text = "開始時にシャッフルする(&S)";
			// 
			// menuSSRepeat
			// 
			this.menuSSRepeat.Index = 1;
			this.menuSSRepeat.Text = "繰り返す(&R)";
			// 
			// menuSSTime
			// 
			this.menuSSTime.Index = 2;
			this.menuSSTime.Text = "表示時間設定(&T)...";
			// 
			// menuFullScreenSeparator
			// 
			this.menuFullScreenSeparator.Index = 3;
			this.menuFullScreenSeparator.Text = "-";
			this.menuFullScreenSeparator.Visible = false;
			// 
			// menuFullScreen
			// 
			this.menuFullScreen.Index = 4;
			this.menuFullScreen.Text = "フルスクリーン(&F)\tEnter";
			this.menuFullScreen.Click += new System.EventHandler(this.menuFullScreen_Click);
			// 
			// menuZoomSeparator
			// 
			this.menuZoomSeparator.Index = 5;
			this.menuZoomSeparator.Text = "-";
			// 
			// menuZoom
			// 
			this.menuZoom.Index = 6;
			this.menuZoom.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.menuZoom50,
																					   this.menuZoom100,
																					   this.menuZoom200});
			this.menuZoom.Text = "ズーム(&Z)";
			// 
			// menuZoom50
			// 
			this.menuZoom50.Index = 0;
			this.menuZoom50.Text = "50%\tAlt+1";
			this.menuZoom50.Click += new System.EventHandler(this.menuZoom_Click);
			// 
			// menuZoom100
			// 
			this.menuZoom100.Index = 1;
			this.menuZoom100.Text = "100%\tAlt+2";
			this.menuZoom100.Click += new System.EventHandler(this.menuZoom_Click);
			// 
			// menuZoom200
			// 
			this.menuZoom200.Index = 2;
			this.menuZoom200.Text = "200%\tAlt+3";
			this.menuZoom200.Click += new System.EventHandler(this.menuZoom_Click);
			// 
			// menuRotate
			// 
			this.menuRotate.Index = 7;
			this.menuRotate.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.menuRotateRight,
																					   this.menuRotateLeft});
			this.menuRotate.Text = "回転(&R)";
			// 
			// menuRotateRight
			// 
			this.menuRotateRight.Index = 0;
			this.menuRotateRight.Text = "右回転(&R)\t]";
			this.menuRotateRight.Click += new System.EventHandler(this.menuRotate_Click);
			// 
			// menuRotateLeft
			// 
			this.menuRotateLeft.Index = 1;
			this.menuRotateLeft.Text = "左回転(&L)\t[";
			this.menuRotateLeft.Click += new System.EventHandler(this.menuRotate_Click);
			// 
			// menuSize
			// 
			this.menuSize.Index = 8;
			this.menuSize.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.menuSizeNormal,
																					   this.menuSizeFit,
																					   this.menuSizeLargerFit,
																					   this.menuSizeRightFit,
																					   this.menuSizeLeftFit});
			this.menuSize.Text = "初期表示サイズ(&I)";
			// 
			// menuSizeNormal
			// 
			this.menuSizeNormal.Index = 0;
			this.menuSizeNormal.RadioCheck = true;
			this.menuSizeNormal.Text = "そのまま(&N)";
			this.menuSizeNormal.Click += new System.EventHandler(this.menuSize_Click);
			// 
			// menuSizeFit
			// 
			this.menuSizeFit.Index = 1;
			this.menuSizeFit.RadioCheck = true;
			this.menuSizeFit.Text = "ウィンドウに合わせる(&F)";
			this.menuSizeFit.Click += new System.EventHandler(this.menuSize_Click);
			// 
			// menuSizeLargerFit
			// 
			this.menuSizeLargerFit.Index = 2;
			this.menuSizeLargerFit.RadioCheck = true;
			this.menuSizeLargerFit.Text = "大きい画像はウィンドウに合わせる(&A)";
			this.menuSizeLargerFit.Click += new System.EventHandler(this.menuSize_Click);
			// 
			// menuSizeRightFit
			// 
			this.menuSizeRightFit.Index = 3;
			this.menuSizeRightFit.RadioCheck = true;
			this.menuSizeRightFit.Text = "ウィンドウに合わせて右回転もする(&R)";
			this.menuSizeRightFit.Click += new System.EventHandler(this.menuSize_Click);
			// 
			// menuSizeLeftFit
			// 
			this.menuSizeLeftFit.Index = 4;
			this.menuSizeLeftFit.RadioCheck = true;
			this.menuSizeLeftFit.Text = "ウィンドウに合わせて左回転もする(&L)";
			this.menuSizeLeftFit.Click += new System.EventHandler(this.menuSize_Click);
			// 
			// menuQuority
			// 
			this.menuQuority.Index = 9;
			this.menuQuority.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.menuQuorityLow,
																					   this.menuQuorityMiddle,
																					   this.menuQuorityHigh});
			this.menuQuority.Text = "リサイズ品質(&Q)";
			// 
			// menuQuorityLow
			// 
			this.menuQuorityLow.Index = 0;
			this.menuQuorityLow.RadioCheck = true;
			this.menuQuorityLow.Text = "補間無し(&N)";
			this.menuQuorityLow.Click += new System.EventHandler(this.menuQuority_Click);
			// 
			// menuQuorityMiddle
			// 
			this.menuQuorityMiddle.Index = 1;
			this.menuQuorityMiddle.RadioCheck = true;
			this.menuQuorityMiddle.Text = "低品質(&L)";
			this.menuQuorityMiddle.Click += new System.EventHandler(this.menuQuority_Click);
			// 
			// menuQuorityHigh
			// 
			this.menuQuorityHigh.Index = 2;
			this.menuQuorityHigh.RadioCheck = true;
			this.menuQuorityHigh.Text = "高品質(&H)";
			this.menuQuorityHigh.Click += new System.EventHandler(this.menuQuority_Click);
			// 
			// menuInfo
			// 
			this.menuInfo.Index = 10;
			this.menuInfo.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.menuInfoOn,
																					   this.menuInfoAuto,
																					   this.menuInfoFontSeparator,
																					   this.menuInfoFont,
																					   this.menuInfoShadowColor});
			this.menuInfo.Text = "画像情報表示(&N)";
			// 
			// menuInfoOn
			// 
			this.menuInfoOn.Index = 0;
			this.menuInfoOn.RadioCheck = true;
			this.menuInfoOn.Text = "常に表示(&A)";
			this.menuInfoOn.Click += new System.EventHandler(this.menuInfo_Click);
			// 
			// menuInfoAuto
			// 
			this.menuInfoAuto.Index = 1;
			this.menuInfoAuto.RadioCheck = true;
			this.menuInfoAuto.Text = "画面左下をポイントしたとき自動的に表示(&U)";
			this.menuInfoAuto.Click += new System.EventHandler(this.menuInfo_Click);
			// 
			// menuInfoFontSeparator
			// 
			this.menuInfoFontSeparator.Index = 2;
			this.menuInfoFontSeparator.Text = "-";
			// 
			// menuInfoFont
			// 
			this.menuInfoFont.Index = 3;
			this.menuInfoFont.Text = "フォントとテキストの色(&F)...";
			this.menuInfoFont.Click += new System.EventHandler(this.menuInfo_Click);
			// 
			// menuInfoShadowColor
			// 
			this.menuInfoShadowColor.Index = 4;
			this.menuInfoShadowColor.Text = "影の色(&B)...";
			this.menuInfoShadowColor.Click += new System.EventHandler(this.menuInfo_Click);
			// 
			// menuBrowseSeparator
			// 
			this.menuBrowseSeparator.Index = 11;
			this.menuBrowseSeparator.Text = "-";
			// 
			// menuBrowse
			// 
			this.menuBrowse.Index = 12;
			this.menuBrowse.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.menuShuffle,
																					   this.menuNext,
																					   this.menuBack,
																					   this.menuDeleteSeparator,
																					   this.menuDelete});
			this.menuBrowse.Text = "ブラウズ(&B)";
			
			// 
			// menuShuffle
			// 
			this.menuShuffle.Index = 0;
			this.menuShuffle.Text = "シャッフル(&S)";
			this.menuShuffle.Click += new System.EventHandler(this.menuShuffle_Click);
			// 
			// menuNext
			// 
			this.menuNext.Index = 1;
			this.menuNext.Text = "次の画像へ(&N)\t-> / Space";
			this.menuNext.Click += new System.EventHandler(this.menuNavi_Click);
			// 
			// menuBack
			// 
			this.menuBack.Index = 2;
			this.menuBack.Text = "前の画像へ(&B)\t<- / Shift+Space";
			this.menuBack.Click += new System.EventHandler(this.menuNavi_Click);
			// 
			// menuDeleteSeparator
			// 
			this.menuDeleteSeparator.Index = 3;
			this.menuDeleteSeparator.Text = "-";
			// 
			// menuDelete
			// 
			this.menuDelete.Index = 4;
			this.menuDelete.Text = "ファイル削除(&D)...\tDelete";
			this.menuDelete.Click += new System.EventHandler(this.menuDelete_Click);
			// 
			// menuExit
			// 
			this.menuExit.Index = 13;
			this.menuExit.Text = "終了(&X)\tQ";
			this.menuExit.Click += new System.EventHandler(this.menuExit_Click);

			// 
			// ViewForm
			// 
			this.AllowDrop = true;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.ClientSize = new System.Drawing.Size(444, 367);
			this.Name = "ViewForm";
			this.Text = "ZallaNia";
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ViewForm_KeyDown);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ViewForm_MouseDown);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.ViewForm_Closing);
			this.Load += new System.EventHandler(this.ViewForm_Load);
			this.DoubleClick += new System.EventHandler(this.ViewForm_DoubleClick);
			this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ViewForm_MouseUp);
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.ViewForm_DragDrop);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.ViewForm_Paint);
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.ViewForm_MouseMove);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.ViewForm_DragEnter);
		}
		#endregion

		/// <summary>
		/// WinForms drag-and-drop and the common dialogs need the UI thread to be single-threaded
		/// apartment.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new ViewForm());
		}

		/// <summary>
		/// Auto-show state of the info overlay; it only invalidates on an actual change, so
		/// repeated mouse moves inside the same region do not trigger repaints.
		/// </summary>
		protected bool infoVisible
		{
			get
			{
				return infoVisible_buf;
			}
			set
			{
				if (value != infoVisible_buf)
				{
					infoVisible_buf = value;
					Invalidate();
				}
			}
		}
		/// <summary>
		/// Assigning an index loads and shows that entry; the value must be a valid position in
		/// files, or the ArrayList indexer throws.
		/// </summary>
		protected int curIndex
		{
			get
			{
				return curIndex_buf;
			}
			set
			{
				curIndex_buf = value;
				string path = files[value].ToString();

				// 必要だとわかったが…ちょこっとGCのタイミング
				if (curBmpSmall != null)
				{
					// Both derived bitmaps belong to the previous image, so they are released
					// before switching.
					curBmpSmall.Dispose();
					curBmpSmall = null;
				}
				if (curBmpInfo != null)
				{
					curBmpInfo.Dispose();
					curBmpInfo = null;
				}

				bool hit;
				// GetCache may block here until an in-flight preload of the same path finishes
				// reading.
				curBmp = GetCache(path, out hit);
				if (! hit)
				{
					// On a miss the file is loaded synchronously on the UI thread and placed at
					// the front of the cache.
					curBmp = CreateBitmapCache(path);
					AddCache(curBmp);
				}

				// Rotation runs before layout because a RightFit or LeftFit turn swaps the width
				// and height that FitZoom uses.
				ConvertBmp();
				LayoutBmp();
				UpdateTitle();
				Invalidate();

                drawAfterFetch = true;
			}
		}

		/// <summary>
		/// Never throws on a bad file: the entry comes back with Bmp null and Size left at 0x0,
		/// which later code treats as an image that cannot be shown.
		/// </summary>
		protected static BitmapCache CreateBitmapCache(string path)
		{
			BitmapCache bc = new BitmapCache();
			bc.FilePath = path;
			bc.Rotated = 0;

			try
			{
				// libgdiplus はストリームから読んだ画像には Exif 情報を付けないので、パスで読む
				bc.Bmp = new Bitmap(path);
				try
				{
					// Reads the property list inside its own catch, so a failure there does not
					// discard a bitmap that otherwise loaded.
					int dm = bc.Bmp.PropertyIdList.Length; // 例外処理で使う(保険)
				}
				catch {}
				bc.Size = bc.Bmp.Size;
			}
			catch
			{
				bc.Bmp = null;
			}
			return bc;
		}
		/// <summary>
		/// Linear search by exact path string; returns the position, or -1 if the path is not
		/// cached.
		/// </summary>
		protected int FindCache(string path)
		{
			int i = 0;
			foreach (BitmapCache bc in bmpCache)
			{
				if (bc.FilePath == path)
				{
					return i;
				}
				i++;
			}
			return -1;
		}
		/// <summary>
		/// Returns the entry for path and reports through hit whether one existed; found entries
		/// move to the front of the cache.
		/// </summary>
		protected BitmapCache GetCache(string path, out bool hit)
		{
			if (fetchPath == path)
			{
				try
				{
					// Raises the worker to normal priority so the wait is shorter; setting
					// Priority on a thread that has already ended throws, which the empty catch
					// absorbs.
					workThread.Priority = System.Threading.ThreadPriority.Normal;
					workReadComplete.WaitOne();
				}
				catch
				{
				}
				hit = true;
				// This entry may not have reached bmpCache yet, because FetchEnd adds it only when
				// the UI thread processes the Invoke.
				return fetchBmp;
			}
			int i = FindCache(path);
			if (i != -1)
			{
				BitmapCache bc = (BitmapCache)bmpCache[i];
				// Inserting at 0 shifts the old entry to i+1, which is then removed; for example
				// [A,B,C] with i=2 becomes [C,A,B,C] and then [C,A,B].
				bmpCache.Insert(0, bc);
				bmpCache.RemoveAt(i + 1);
				hit = true;
				return bc;
			}
			hit = false;
			return null;
		}
		/// <summary>
		/// Puts bc at the front, replacing and disposing any entry with the same path, then evicts
		/// at most one entry from the tail.
		/// </summary>
		protected void AddCache(BitmapCache bc)
		{
			int i = FindCache(bc.FilePath);
			if (i != -1)
			{
				// 同じ名前で新しく読んだ画像(ドロップしたメモリ上のデータなど)と置き換える
				((BitmapCache)bmpCache[i]).Bmp.Dispose();
				bmpCache.RemoveAt(i);
			}
			bmpCache.Insert(0, bc);
			// Each call adds one entry, so one eviction keeps the count at cacheMax; with 5 as the
			// limit, the sixth entry at index 5 is disposed and removed.
			if (bmpCache.Count > cacheMax)
			{
				bc = (BitmapCache)bmpCache[cacheMax];
				if (bc.Bmp != null)
				{
					bc.Bmp.Dispose();
				}
				bmpCache.RemoveAt(cacheMax);
			}
		}
		protected void DebugCacheList()
		{
			foreach (BitmapCache bc in bmpCache)
			{
			}
		}
		/// <summary>
		/// RotationModeのせいでサイズが変更してたら注意！
		/// </summary>
		protected void LayoutCenter()
		{
			Bitmap bmp = curBmp.Bmp;
			if (bmp == null)
			{
				return;
			}
			int w = (int)(bmp.Width * curZoom);
			int h = (int)(bmp.Height * curZoom);

			curPos.X = 0;
			curPos.Y = 0;

			if (w < ClientSize.Width)
			{
				curPos.X = ClientSize.Width/2 - w/2;
			}
			if (h < ClientSize.Height)
			{
				curPos.Y = ClientSize.Height/2 - h/2;
			}
		}
		/// <summary>
		/// Starts at most one background preload and returns at once if one is still running, since
		/// WaitOne(0) does not block.
		/// </summary>
		protected void FetchBitmap()
		{
			if (! workComplete.WaitOne(0, false))
			{
				return;
			}
			if (files.Count > 1)
			{
				fetchPath = "";
				// Checks up to fetchCount steps in the current direction and picks the first
				// in-range file that is not cached; for example, curIndex 3 with direction -1
				// checks index 2 and then index 1. With direction 0, every step lands on curIndex
				// itself, which is already cached, so nothing starts.
				for (int i=1; i<=fetchCount; i++)
				{
					int idx = curIndex + i*fetchDirec;
					if (0 < idx && idx < files.Count && FindCache(files[idx].ToString()) == -1)
					{
						fetchPath = files[idx].ToString();
						break;
					}
				}
				if (fetchPath != "")
				{
					fetchBmp = null;
					// Both events are reset before the thread exists, so a GetCache call that
					// arrives in between still waits.
					workReadComplete.Reset();
					workComplete.Reset();
					workThread = new Thread(new ThreadStart(WorkThread));
					workThread.Priority = ThreadPriority.Lowest;
					workThread.Start();
				}
			}
		}
		/// <summary>
		/// Runs on the worker thread; Invoke blocks the worker until FetchEnd has run on the UI
		/// thread.
		/// </summary>
		protected void WorkThread()
		{
			fetchBmp = CreateBitmapCache(fetchPath);
			workReadComplete.Set();
			Invoke(new InvokeHandler(FetchEnd));
		}
		/// <summary>
		/// Runs on the UI thread; after caching the result it immediately looks for the next file
		/// to preload.
		/// </summary>
		protected void FetchEnd()
		{
			AddCache(fetchBmp);
			workComplete.Set();
			FetchBitmap();
			GC.Collect();
		}
		/// <summary>
		/// Size is not set on this entry, so ConvertBmp never rotates the desktop image.
		/// </summary>
		protected void ShowDesktopImage()
		{
			curBmp = new BitmapCache();
			curBmp.FilePath = "-- デスクトップ --";
			curBmp.Bmp = Taltedor.CreateDesktopBitmap();

			files.Add(curBmp.FilePath);
			AddCache(curBmp);

			ConvertBmp();
			LayoutBmp();
			UpdateTitle();
			Invalidate();
		}
		/// <summary>
		/// Chooses the largest zoom that fits the whole bitmap in the client area, using integer
		/// math; curBmp.Bmp must not be null. For example, 1000x500 in 444x367 gives h=222 and zoom
		/// 0.444, while 500x1000 gives h=888, which is clamped to 367, so w=183 and zoom 0.366.
		/// </summary>
		protected void FitZoom()
		{
			int w = ClientSize.Width;
			int h;
			Bitmap bmp = curBmp.Bmp;
			h = bmp.Height * w / bmp.Width;
			if (h > ClientSize.Height)
			{
				h = ClientSize.Height;
				w = bmp.Width * h / bmp.Height;
			}
			curZoom = (float)w / (float)bmp.Width;
		}

		/// <summary>
		/// 初期表示をウィンドウに合わせて、サイズを入れ替える場合の処理(RightFitとかLeftFitのこと)。
		/// </summary>
		protected void ConvertBmp()
		{
			if (options.ZoomMode == ZoomModeOption.RightFit || options.ZoomMode == ZoomModeOption.LeftFit)
			{
				// 縦長フィットで、横長画像、もしくは横用フィットで縦長画像
				Size size = curBmp.Size;
				// Rotates only when the stored load-time Size and the window have opposite
				// orientations; a failed load has Size 0x0, so it never qualifies.
				if (((size.Width < size.Height && ClientSize.Width > ClientSize.Height) || (size.Width > size.Height && ClientSize.Width < ClientSize.Height)))
				{
					int rotation = 0;
					if (options.ZoomMode == ZoomModeOption.RightFit)
					{
						rotation = 90;
					}
					else
					{
						rotation = -90;
					}
					// The turn is relative to what the bitmap already has, so re-entering the same
					// image does not rotate it twice; for example, a target of 90 with Rotated -90
					// gives 180, and with Rotated 90 it gives 0, which falls to the default case.
					rotation = rotation-curBmp.Rotated;
					// libgdiplus は一度描いた 24bpp の画像を回転すると落ちるので、複製を回転する
					Bitmap old = curBmp.Bmp;
					curBmp.Bmp = (Bitmap)old.Clone();
					old.Dispose();
					switch (rotation)
					{
						case -180:
							curBmp.Bmp.RotateFlip(RotateFlipType.Rotate180FlipNone);
							curBmp.Rotated -= 180;
							break;
						case -90:
							curBmp.Bmp.RotateFlip(RotateFlipType.Rotate270FlipNone);
							curBmp.Rotated -= 90;
							break;
						case 90:
							curBmp.Bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
							curBmp.Rotated += 90;
							break;
						case 180:
							curBmp.Bmp.RotateFlip(RotateFlipType.Rotate180FlipNone);
							curBmp.Rotated += 180;
							break;
						default:
							break;
					}
				}
			}
		}
		/// <summary>
		/// Resets position and zoom to 100%, then applies the current ZoomMode. RightFit and
		/// LeftFit fit like Fit here, because their rotation was already done by ConvertBmp.
		/// </summary>
		protected void LayoutBmp()
		{
			Bitmap bmp = curBmp.Bmp;
			curPos.X = 0;
			curPos.Y = 0;
			curZoom = 1.0f;

			if (bmp == null)
			{
				return;
			}

			switch (options.ZoomMode)
			{
				case ZoomModeOption.None:
					LayoutCenter();
					break;
				case ZoomModeOption.LargerFit:
					if (bmp.Width > ClientSize.Width || bmp.Height > ClientSize.Height)
					{
						FitZoom();
					}
					LayoutCenter();
					break;
				case ZoomModeOption.Fit:
					FitZoom();
					LayoutCenter();
					break;
				case ZoomModeOption.RightFit:
					FitZoom();
					LayoutCenter();
					break;
				case ZoomModeOption.LeftFit:
					FitZoom();
					LayoutCenter();
					break;
			}

			UpdateTitle();
			Invalidate();
		}

		/// <summary>
		/// Renders the Exif text returned for bmp into a two-column outlined label, or returns null
		/// when there is no bitmap, no entries, or Exif reading throws.
		/// </summary>
		protected Bitmap MakeBmpInfoLayer(Bitmap bmp)
		{
			if (bmp == null)
			{
				return null;
			}
			SortedList list;
			try
			{
				list = Exif.MakeBmpInfoText(bmp);
				if (list.Count == 0)
				{
					return null;
				}
			}
			catch
			{
				return null;
			}
			float height = 1.0f;
			float w1 = 0;
			float w2 = 0;

			Graphics g = CreateGraphics();
			Font font = new Font(options.InfoFontName, options.InfoFontSize, options.InfoFontStyle);
			SizeF size;
			int i;
			for (i=0; i<list.Count; i++)
			{
				// The first two characters of each key are dropped before measuring and drawing;
				// the row height is taken from the last measured value.
				size = g.MeasureString(list.GetKey(i).ToString().Substring(2), font, 512);
				if (size.Width > w1)
				{
					w1 = size.Width;
				}
				size = g.MeasureString(list.GetByIndex(i).ToString(), font, 512);
				if (size.Width > w2)
				{
					w2 = size.Width;
				}
				height = size.Height;
			}
			g.Dispose();

			// Width is both columns plus 32 px of padding; height is one row per entry plus 8, so
			// two 12 px rows give a 32 px tall layer.
			Bitmap bmp2 = new Bitmap((int)(w1 + w2 + 32.0f), (int)(height * list.Count)+8);
			Brush brushBack = new SolidBrush(Color.FromArgb(options.InfoFontBackColor));
			Brush brushFont = new SolidBrush(Color.FromArgb(options.InfoFontColor));
			float py = 2.0f;
			g = Graphics.FromImage(bmp2);
			g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
			py = 2.0f;
			for (i=0; i<list.Count; i++)
			{
				g.DrawString(list.GetKey(i).ToString().Substring(2), font, brushBack, 4.0f, py);
				g.DrawString((string)list.GetByIndex(i), font, brushBack, 4.0f + w1 + 8.0f, py);
				py += height;
			}

			// The text drawn in the shadow color is copied and stamped at eight offsets up to 2 px
			// around itself, which thickens it into an outline before the foreground text goes on
			// top.
			Bitmap bmp3 = new Bitmap(bmp2);
			g.DrawImage(bmp3, 0, -2);
			g.DrawImage(bmp3, -1, -1);
			g.DrawImage(bmp3, 1, -1);
			g.DrawImage(bmp3, -2, 0);
			g.DrawImage(bmp3, 2, 0);
			g.DrawImage(bmp3, -1, 1);
			g.DrawImage(bmp3, 1, 1);
			g.DrawImage(bmp3, 0, 2);
			bmp3.Dispose();

			py = 2.0f;
			for (i=0; i<list.Count; i++)
			{
				g.DrawString(list.GetKey(i).ToString().Substring(2), font, brushFont, 4.0f, py);
				g.DrawString((string)list.GetByIndex(i), font, brushFont, 4.0f + w1 + 8.0f, py);
				py += height;
			}
			g.Dispose();
			return bmp2;

		}

		/// <summary>
		/// Draws only the title text, with a 1 px dark offset, in full screen, where there is no
		/// title bar; the image itself is drawn in OnPaintBackground.
		/// </summary>
		private void ViewForm_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			if (options.FullScreen)
			{
				Font font = new Font("ＭＳ Ｐゴシック", 10);
				g.DrawString(titleText, font, new SolidBrush(Color.Black), 5, 5);
				g.DrawString(titleText, font, new SolidBrush(Color.White), 4, 4);
			}
			return;
		}
		/// <summary>
		/// Draws the whole image view; Paint runs afterwards only for the title overlay.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
			if (! enableRedraw)
			{
				return;
			}

			// 描画処理
			Graphics g = pevent.Graphics;
			Bitmap bmp = curBmp.Bmp;
			g.CompositingMode = CompositingMode.SourceCopy;
			// The option value is cast directly, so ResizeQuorityOption values must correspond to
			// InterpolationMode values.
			g.InterpolationMode = (InterpolationMode)options.ResizeQuority;
			if (bmp == null)
			{
				g.Clear(Color.Black);
			}
			else
			{
				// The reduced copy is built once per drag, and only for images above 640,000
				// pixels; for example, 2000x1000 becomes 800x400.
				if (curBmpSmall == null && dragging != ViewForm.DraggingMode.None && bmp.Width*bmp.Height > 800*800)
				{
					// bmpSmallを生成
					int w = 800;
					int h = bmp.Height*800 / bmp.Width;
					if (h > 800)
					{
						h = 800;
						w = bmp.Width*800 / bmp.Height;
					}
					curBmpSmall = new Bitmap(bmp, w, h);
				}
				int w0 = (int)(bmp.Width * curZoom);
				int h0 = (int)(bmp.Height * curZoom);
				int x0 = curPos.X;
				int y0 = curPos.Y;
				Brush brushes = new SolidBrush(Color.Black);
				// Only the margins outside the image rectangle are filled black, so the image area
				// is painted only once.
				if (x0 > 0)
				{
					g.FillRectangle(brushes, 0, 0, x0, ClientSize.Height);
				}
				if (y0 > 0)
				{
					g.FillRectangle(brushes, 0, 0, ClientSize.Width, y0);
				}
				if (x0 + w0 < ClientSize.Width)
				{
					int x1 = x0+w0;
					g.FillRectangle(brushes, x1, 0, ClientSize.Width - x1, ClientSize.Height);
				}
				if (y0 + h0 < ClientSize.Height)
				{
					int y1 = y0+h0;
					g.FillRectangle(brushes, 0, y1, ClientSize.Width, ClientSize.Height - y1);
				}
				if (dragging == ViewForm.DraggingMode.None)
				{
					g.DrawImage(bmp, x0, y0, w0, h0);
					if (infoVisible || options.InfoVisible == InfoVisibleOption.On)
					{
						if (curBmpInfo == null)
						{
							curBmpInfo = MakeBmpInfoLayer(bmp);
						}
						if (curBmpInfo != null)
						{
							// SourceOver lets the transparent pixels of the overlay keep the image
							// underneath; it is anchored at the bottom-left corner.
							g.CompositingMode = CompositingMode.SourceOver;
							g.DrawImage(curBmpInfo, 0, ClientSize.Height - curBmpInfo.Height);
						}
					}
				}
				else
				{
					// While dragging, nearest-neighbour scaling of the reduced copy is used at the
					// full displayed size.
					g.InterpolationMode = InterpolationMode.NearestNeighbor;
					if (curBmpSmall == null)
					{
						g.DrawImage(curBmp.Bmp, x0, y0, w0, h0);
					}
					else
					{
						g.DrawImage(curBmpSmall, x0, y0, w0, h0);
					}
				}
			}



			// Preloading is deferred to here, so the freshly selected image is painted before the
			// worker starts.
			if (drawAfterFetch)
			{
				FetchBitmap();
				drawAfterFetch = false;
			}
		}

		/// <summary>
		/// Tries the dropped formats in order: text is treated as a URL, then the first path in a
		/// file list, then a device-independent bitmap.
		/// </summary>
		private void ViewForm_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
			string data = e.Data.GetData("System.String", true) as string;
			if (data != null)
			{
				try
				{
					SetFileUrl(data);
				}
				catch {} // アドレスでない文字列や取得できないアドレスは無視
				return;
			}
			System.Array list = e.Data.GetData("FileDrop") as System.Array;
			if (list != null)
			{
				string path = list.GetValue(0) as string;
				SetFileName(path);
				return;
			}
			MemoryStream s = e.Data.GetData("DeviceIndependentBitmap") as MemoryStream;
			if (s != null)
			{
				SetFileStream(s);
			}
		}

		private void ViewForm_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
		{
			string data = e.Data.GetData("System.String", true) as string;
			try
			{
				// The Uri constructor throws on null or on text that is not a URI; such drops fall
				// back to Copy, and non-file URIs get Link.
				Uri uri = new Uri(data);
				if (uri.IsFile)
				{
					e.Effect = DragDropEffects.Copy;
				}
				else
				{
					e.Effect = DragDropEffects.Link;
				}
			}
			catch
			{
				e.Effect = DragDropEffects.Copy;
			}
		}

		/// <summary>
		/// A press while a drag is already active cancels that drag instead of starting a new one.
		/// </summary>
		private void ViewForm_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (dragging == ViewForm.DraggingMode.None)
			{
				this.Capture = true;
				dragPrevPos = curPos;
				dragPos.X = e.X;
				dragPos.Y = e.Y;
				dragPrevZoom = curZoom;
				switch (e.Button)
				{
					case MouseButtons.Left:
						dragging = ViewForm.DraggingMode.Left;
						break;
					case MouseButtons.Right:
						dragging = ViewForm.DraggingMode.Right;
						break;
				}
			}
			else
			{
				dragging = ViewForm.DraggingMode.None;
				this.Capture = false;
			}
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			// Wheel up goes to the previous image and wheel down to the next.
			if(e.Delta > 0)
			{
				IndexDec();
			} 
			else if(e.Delta < 0)
			{
				IndexInc();
			}
		}
		private void ViewForm_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			dragging = ViewForm.DraggingMode.None;
			this.Capture = false;
			// A right button released within 2 px of the press point counts as a click and opens
			// the menu; for example, a press at (100,100) and a release at (102,99) opens it,
			// while a longer right drag only zooms.
			if (e.Button == MouseButtons.Right && dragPos.X-2 <= e.X && e.X <= dragPos.X+2 && dragPos.Y-2 <= e.Y && e.Y <= dragPos.Y+2)
			{
				contextMenu.Show(this, new Point(e.X, e.Y));
			}
			Invalidate();
		}
		private void ViewForm_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (dragging != ViewForm.DraggingMode.None)
			{
				int difX = e.X - dragPos.X;
				int difY = e.Y - dragPos.Y;
				int dx, dy;
				switch (dragging)
				{
					case ViewForm.DraggingMode.Left:
						// The pan speed is the integer part of the zoom, clamped to 2..5, so at
						// zoom 1.0 a 10 px mouse move pans 20 px and at zoom 3.7 it pans 30 px.
						int zoom = (int)curZoom;
						if (zoom < 2)
						{
							zoom = 2;
						}
						if (zoom > 5)
						{
							zoom = 5;
						}
						dx = curPos.X - (dragPrevPos.X + difX*zoom);
						dy = curPos.Y - (dragPrevPos.Y + difY*zoom);
						curPos.X -= dx;
						curPos.Y -= dy;
						Invalidate();
						break;
					case ViewForm.DraggingMode.Right:
						float dz;
						// Zoom follows vertical movement at 1.0 per 50 px from the zoom at the
						// press, with a floor of 0.1.
						dz = (curZoom - (dragPrevZoom + difY/50.0f));
						if ((curZoom - dz) < 0.1f)
						{
							dz = curZoom - 0.1f;
						}
						curZoom -= dz;
						// Scales the offset about the window centre, so the image point under the
						// centre stays put; for example, a centre at 222, a start X of 22 and a
						// zoom from 1 to 2 give X = -178, and image point 200 stays under the
						// centre.
						difX = this.ClientSize.Width/2 - dragPrevPos.X;
						difY = this.ClientSize.Height/2 - dragPrevPos.Y;
						dx = (int)(difX - difX*curZoom/dragPrevZoom);
						dy = (int)(difY - difY*curZoom/dragPrevZoom);
						curPos.X = dragPrevPos.X + dx;
						curPos.Y = dragPrevPos.Y + dy;
						UpdateTitle();
						Invalidate();
						break;
				}
			}
			else
			{
				if (options.InfoVisible == InfoVisibleOption.Auto)
				{
					// In Auto mode the overlay shows while the pointer is inside the 80x80 px
					// bottom-left corner.
					infoVisible = (e.X < 80 && e.Y > ClientSize.Height - 80);
				}
			}
		}

		/// <summary>
		/// フォルダまたはファイルを指定します
		/// </summary>
		protected void SetFileName(string path)
		{
			// Each extension gets ";" appended before the search, so a partial extension such as
			// ".pn" does not match ".png".
			string filter = ".jpg;.jpeg;.jpe;.gif;.png;.bmp;.ico;";
			files.Clear();
			if (File.Exists(path))
			{
				string name = Path.GetFileName(path);
				string dir = Path.GetDirectoryName(path);
				int index = 0;
				string[] list = Directory.GetFiles(dir);
				foreach (string file in list)
				{
					// The requested file is always included, whatever its extension, and its
					// position becomes the starting index.
					if (String.Compare(Path.GetFileName(file), name, true) == 0)
					{
						index = files.Count;
						files.Add(file);
					}
					else
					{
						string ext = Path.GetExtension(file).ToLower()+";";
						if (filter.IndexOf(ext) >= 0)
						{
							files.Add(file);
						}
					}
				}
				curIndex = index;
			}
			else if (Directory.Exists(path))
			{
				ArrayList stack = new ArrayList();
				stack.Add(path);
				// The list is used as a queue, so folders are scanned breadth-first and files are
				// listed folder by folder.
				while (stack.Count > 0)
				{
					string dir = (string)stack[0];
					stack.RemoveAt(0);
					foreach (string dir2 in Directory.GetDirectories(dir))
					{
						stack.Add(dir2);
					}
					foreach (string file in Directory.GetFiles(dir))
					{
						string ext = Path.GetExtension(file).ToLower()+";";
						if (filter.IndexOf(ext) >= 0)
						{
							files.Add(file);
						}
					}
				}
				stack.Clear();
				if (files.Count > 0)
				{
					curIndex = 0;
				}
			}
			UpdateTitle();
		}
		/// <summary>
		/// Downloads synchronously on the UI thread; errors propagate to the caller, and
		/// ViewForm_DragDrop swallows them.
		/// </summary>
		protected void SetFileUrl(string url)
		{
			WebRequest req = WebRequest.Create(url);
			WebResponse res = req.GetResponse();
			Stream st = res.GetResponseStream();
			Bitmap bmp = new Bitmap(st);
			try
			{
				int dm = bmp.PropertyIdList.Length; // 例外で処理するので…保険
			}
			catch {}
			BitmapCache cache = new BitmapCache();
			cache.FilePath = url;
			cache.Bmp = bmp;
			files.Clear();
			// The bitmap is cached under the URL before curIndex is set, so the setter gets a
			// cache hit instead of trying to load the URL as a file.
			AddCache(cache);
			files.Add(url);
			curIndex = 0;
		}

		/// <summary>
		/// Dropped DIB data has no BMP file header, so the 14-byte header is prepended and the
		/// result is decoded as a BMP file.
		/// </summary>
		protected void SetFileStream(MemoryStream s)
		{
			// DIB の前に BITMAPFILEHEADER を付ける
			byte[] dib = s.ToArray();
			int headerSize = BitConverter.ToInt32(dib, 0);
			int bitCount = BitConverter.ToInt16(dib, 14);
			int colors = BitConverter.ToInt32(dib, 32);
			// With biClrUsed zero, an image of 8 bits or fewer has a full palette; for example, 8
			// bits gives 256 entries.
			if (colors == 0 && bitCount <= 8)
			{
				colors = 1 << bitCount;
			}
			int masks = (headerSize == 40 && BitConverter.ToInt32(dib, 16) == 3) ? 12 : 0; // BI_BITFIELDS
			MemoryStream file = new MemoryStream();
			BinaryWriter w = new BinaryWriter(file);
			w.Write(Encoding.ASCII.GetBytes("BM"));
			w.Write(14 + dib.Length);
			w.Write(0);
			// Pixel data offset is the file header plus info header, masks and 4-byte palette
			// entries; for example, 14 + 40 + 0 + 1024 = 1078 for 8-bit.
			w.Write(14 + headerSize + masks + colors * 4);
			w.Write(dib);
			file.Position = 0;
			Bitmap bmp = new Bitmap(file);
			try
			{
				int dm = bmp.PropertyIdList.Length; // 例外で処理するので…保険
			}
			catch {}
			BitmapCache cache = new BitmapCache();
			cache.FilePath = "メモリ上のデータ";
			cache.Bmp = bmp;
			files.Clear();
			AddCache(cache);
			files.Add("メモリ上のデータ");
			curIndex = 0;
		}
		/// <summary>
		/// Builds text such as "[3/10] a.jpg (800x600) 50%" and prefixes the window caption with
		/// the application name.
		/// </summary>
		private void UpdateTitle()
		{
			if (files.Count == 0)
			{
				titleText = "";
			} 
			else
			{
				Bitmap bmp = curBmp.Bmp;
				titleText = String.Format("[{0}/{1}] {2}", curIndex + 1, files.Count, Path.GetFileName(files[curIndex].ToString()));
				if (bmp != null)
				{
					titleText += String.Format(" ({0}x{1}) {2}%", bmp.Width, bmp.Height, (int)(curZoom*100));
				}
				else
				{
					titleText += "-- 表示できません --";
				}
			}
			this.Text = "ZallaNia - " + titleText;
		}

		protected void IndexInc()
		{
			// Moving one step toward +1 means that the first step after going backwards yields 0,
			// which disables preloading until a second forward step.
			fetchDirec = fetchDirec+1;
			if (fetchDirec > 1)
			{
				fetchDirec = 1;
			}
			if (files.Count != 0)
			{
				// Past the last entry it wraps to the first and beeps.
				if (curIndex == files.Count - 1)
				{
					curIndex = 0;
					Taltedor.MessageBeep(MessageBeepType.Ok);
				}
				else
				{
					curIndex++;
				}
			}
		}
		protected void IndexDec()
		{
			fetchDirec = fetchDirec-1;
			if (fetchDirec < -1)
			{
				fetchDirec = -1;
			}
			if (files.Count != 0)
			{
				if (curIndex == 0)
				{
					curIndex = files.Count - 1;
					Taltedor.MessageBeep(MessageBeepType.Ok);
				}
				else
				{
					curIndex--;
				}
			}
		}

		/// <summary>
		/// Delete and the Alt+digit and bracket keys reuse the menu handlers, passing null event
		/// args.
		/// </summary>
		private void ViewForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Space:
					if (e.Shift)
					{
						IndexDec();
					}
					else
					{
						IndexInc();
					}
					break;
				case Keys.Left:
					IndexDec();
					break;
				case Keys.Right:
					IndexInc();
					break;
				case Keys.Enter:
					ChangeFullScreen();
					break;
				case Keys.Escape:
					if (options.FullScreen)
					{
						ChangeFullScreen();
					}
					else
					{
						this.Close();
					}
					break;
				case Keys.F:
					// Reapplies the current zoom mode to the current image.
					LayoutBmp();
					UpdateTitle();
					break;
				case Keys.Q:
					this.Close();
					break;
				case Keys.Delete:
					menuDelete_Click(this, null);
					break;
				case Keys.D1:
					if (e.Alt)
					{
						menuZoom_Click(menuZoom50, null);
					}
					break;
				case Keys.D2:
					if (e.Alt)
					{
						menuZoom_Click(menuZoom100, null);
					}
					break;
				case Keys.D3:
					if (e.Alt)
					{
						menuZoom_Click(menuZoom200, null);
					}
					break;
				case Keys.OemCloseBrackets:
					menuRotate_Click(menuRotateRight, null);
					break;
				case Keys.OemOpenBrackets:
					menuRotate_Click(menuRotateLeft, null);
					break;
				default:
					break;
			}
		}
		/// <summary>
		/// Toggles borderless full screen on the primary screen; drawing stays off until the new
		/// bounds and layout are in place.
		/// </summary>
		protected void ChangeFullScreen()
		{
			enableRedraw = false;
			options.FullScreen = ! options.FullScreen;
			if (options.FullScreen)
			{
				if (this.WindowState == FormWindowState.Maximized)
				{
					// The window is un-maximized first, so the saved bounds are the normal window
					// bounds to restore later.
					this.WindowState = FormWindowState.Normal;
				}
				normalWindowSize = this.Bounds;
				this.FormBorderStyle = FormBorderStyle.None;
				this.Bounds = Screen.PrimaryScreen.Bounds;
			}
			else
			{
				this.FormBorderStyle = FormBorderStyle.Sizable;
				this.Bounds = normalWindowSize;
			}
			LayoutBmp();
			// Update flushes pending paints while enableRedraw is false, so they skip the image;
			// the following Invalidate repaints with drawing enabled.
			this.Update();
			Invalidate();
			enableRedraw = true;
		}
		private void ViewForm_DoubleClick(object sender, System.EventArgs e)
		{
			ChangeFullScreen();
		}

		private void ViewForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// 別スレッド終了
			if (workThread != null && workThread.IsAlive)
			{
				// Stops a running preload before options are written.
				workThread.Abort();
				workThread.Join();
			}
			SaveOption();
		}

		private void ViewForm_Load(object sender, System.EventArgs e)
		{
			LayoutBmp();
			if (options.FullScreen)
			{
				// わざとやってる
				options.FullScreen = false;
				ChangeFullScreen();
			}
		}

		private void contextMenu_Popup(object sender, System.EventArgs e)
		{
			menuFullScreen.Checked = options.FullScreen;
			menuSizeFit.Checked = options.ZoomMode == ZoomModeOption.Fit;
			menuSizeLargerFit.Checked = options.ZoomMode == ZoomModeOption.LargerFit;
			menuSizeLeftFit.Checked = options.ZoomMode == ZoomModeOption.LeftFit;
			menuSizeRightFit.Checked = options.ZoomMode == ZoomModeOption.RightFit;
			menuSizeNormal.Checked = options.ZoomMode == ZoomModeOption.None;

			menuQuorityHigh.Checked = options.ResizeQuority == ResizeQuorityOption.High;
			menuQuorityMiddle.Checked = options.ResizeQuority == ResizeQuorityOption.Middle;
			menuQuorityLow.Checked = options.ResizeQuority == ResizeQuorityOption.Low;

			menuInfoOn.Checked = options.InfoVisible == InfoVisibleOption.On;
			menuInfoAuto.Checked = options.InfoVisible == InfoVisibleOption.Auto;
		}

		private void menuFullScreen_Click(object sender, System.EventArgs e)
		{
			ChangeFullScreen();
		}

		/// <summary>
		/// Only changes the mode; it takes effect at the next layout, from changing the image or
		/// pressing F.
		/// </summary>
		private void menuSize_Click(object sender, System.EventArgs e)
		{
			if (sender == menuSizeFit)
			{
				options.ZoomMode = ZoomModeOption.Fit;
			}
			if (sender == menuSizeNormal)
			{
				options.ZoomMode = ZoomModeOption.None;
			}
			if (sender == menuSizeLargerFit)
			{
				options.ZoomMode = ZoomModeOption.LargerFit;
			}
			if (sender == menuSizeRightFit)
			{
				options.ZoomMode = ZoomModeOption.RightFit;
			}
			if (sender == menuSizeLeftFit)
			{
				options.ZoomMode = ZoomModeOption.LeftFit;
			}
		}

		private void menuExit_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void menuQuority_Click(object sender, System.EventArgs e)
		{
			if (sender == menuQuorityHigh)
			{
				options.ResizeQuority = ResizeQuorityOption.High;
			}
			if (sender == menuQuorityMiddle)
			{
				options.ResizeQuority = ResizeQuorityOption.Middle;
			}
			if (sender == menuQuorityLow)
			{
				options.ResizeQuority = ResizeQuorityOption.Low;
			}
			Invalidate();
		}

		private void menuNavi_Click(object sender, System.EventArgs e)
		{
			if (sender == menuNext)
			{
				IndexInc();
			}
			if (sender == menuBack)
			{
				IndexDec();
			}
		}

		private void menuShuffle_Click(object sender, System.EventArgs e)
		{
			if (files.Count != 0)
			{
				Random rnd = new Random();
				// Fisher–Yates shuffle: each position from the end swaps with a random index at or
				// below it; then the first entry is shown.
				for (int i=files.Count-1; i>0; i--)
				{
					int j = rnd.Next(i + 1);
					object tmp = files[i];
					files[i] = files[j];
					files[j] = tmp;
				}
				curIndex = 0;
			}
		}

		private void menuInfo_Click(object sender, System.EventArgs e)
		{
			if (sender == menuInfoAuto)
			{
				options.InfoVisible = InfoVisibleOption.Auto;
				Invalidate();
			}
			if (sender == menuInfoOn)
			{
				options.InfoVisible = InfoVisibleOption.On;
				Invalidate();
			}
			if (sender == menuInfoFont)
			{
				FontDialog fd = new FontDialog();
				fd.Font = new Font(options.InfoFontName, options.InfoFontSize, options.InfoFontStyle);
				fd.ShowColor = true;
				fd.Color = Color.FromArgb(options.InfoFontColor);
				if (fd.ShowDialog() == DialogResult.OK)
				{
					options.InfoFontName = fd.Font.FontFamily.Name;
					options.InfoFontSize = fd.Font.Size;
					options.InfoFontStyle = fd.Font.Style;
					options.InfoFontColor = fd.Color.ToArgb();
					fd.Font.Dispose();
					// The new font and colors take effect when the overlay is rebuilt at the next
					// paint.
					RemakeBitmapInfoLayer();
				}
			}
			if (sender == menuInfoShadowColor)
			{
				ColorDialog cd = new ColorDialog();
				cd.Color = Color.FromArgb(options.InfoFontBackColor);
				if (cd.ShowDialog() == DialogResult.OK)
				{
					options.InfoFontBackColor = cd.Color.ToArgb();
					RemakeBitmapInfoLayer();
				}
			}
		}

		private void menuDelete_Click(object sender, System.EventArgs e)
		{
			// Only entries that name an existing file are passed on; URLs, the desktop entry and
			// dropped data are skipped.
			if (File.Exists(curBmp.FilePath))
			{
				Taltedor.DeleteFile(curBmp.FilePath);
			}
		}

		private void menuZoom_Click(object sender, System.EventArgs e)
		{
			if (sender == menuZoom50)
			{
				curZoom = 0.5f;
			}
			if (sender == menuZoom100)
			{
				curZoom = 1.0f;
			}
			if (sender == menuZoom200)
			{
				curZoom = 2.0f;
			}
			InvalidateCurBmp();
		}

		private void menuRotate_Click(object sender, System.EventArgs e)
		{
			if (curBmp.Bmp == null)
			{
				return;
			}
			// libgdiplus は一度描いた 24bpp の画像を回転すると落ちるので、複製を回転する
			Bitmap old = curBmp.Bmp;
			// Clone, rotate and dispose follow the same pattern as ConvertBmp.
			curBmp.Bmp = (Bitmap)old.Clone();
			old.Dispose();
			if (sender == menuRotateRight)
			{
				curBmp.Bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
				curBmp.Rotated += 90;
			}
			if (sender == menuRotateLeft)
			{
				curBmp.Bmp.RotateFlip(RotateFlipType.Rotate270FlipNone);
				curBmp.Rotated -= 90;
			}
			// Keeps Rotated within -180..180; for example, 180 followed by a right turn gives 270,
			// which becomes -90.
			if (curBmp.Rotated == 270)
			{
				curBmp.Rotated = -90;
			}
			if (curBmp.Rotated == -270)
			{
				curBmp.Rotated = 90;
			}
			// Rotation always refits the image to the window, whatever ZoomMode is set.
			FitZoom();
			InvalidateCurBmp();
		}

		protected void RemakeBitmapInfoLayer()
		{
			if (curBmpInfo != null)
			{
				curBmpInfo.Dispose();
				curBmpInfo = null;
			}
			Invalidate();
		}

		/// <summary>
		/// Names the settings file after the executable with an .ini extension, in the same folder;
		/// for example, viewer.exe gives viewer.ini. The content is XML.
		/// </summary>
		protected string GetOptionPath()
		{
			string path = Path.GetDirectoryName(Application.ExecutablePath)+Path.DirectorySeparatorChar;
			path = path + Path.GetFileNameWithoutExtension(Application.ExecutablePath) + ".ini";
			return path;
		}
		protected void SaveOption()
		{
			string path = GetOptionPath();
			// The writer is closed even if serialization throws, but the exception still reaches
			// the caller.
			XmlTextWriter r = new XmlTextWriter(path, Encoding.UTF8);
			try
			{
				XmlSerializer s = new XmlSerializer(typeof(Options));
				s.Serialize(r, options);
			}
			finally
			{
				r.Close();
			}
		}
		/// <summary>
		/// Any failure, including a missing file, leaves the default Options created in the
		/// constructor.
		/// </summary>
		protected void LoadOption()
		{
			string path = GetOptionPath();
			try
			{
				XmlTextReader r = new XmlTextReader(path);
				// DTDs are rejected and no resolver is set, so the reader does not fetch external
				// resources.
				r.DtdProcessing = DtdProcessing.Prohibit;
				r.XmlResolver = null;
				try
				{
					XmlSerializer s = new XmlSerializer(typeof(Options));
					options = (Options)s.Deserialize(r);
				}
				catch{}
				finally
				{
					r.Close();
				}
			}
			catch {}
		}

		/// <summary>
		/// Call after the zoom or the bitmap itself changes; the reduced copy is rebuilt from the
		/// new bitmap during the next drag, and the image is recentered.
		/// </summary>
		protected void InvalidateCurBmp()
		{
			if (curBmpSmall != null)
			{
				curBmpSmall.Dispose();
				curBmpSmall = null;
			}
			LayoutCenter();
			Invalidate();
			UpdateTitle();
		}

		/// <summary>
		/// Signature used to marshal FetchEnd from the worker onto the UI thread through Invoke.
		/// </summary>
		public delegate void InvokeHandler();
	}
}
