/*
 * Drives ViewForm through its private handlers and fields using the Helpers reflection calls. It
 * covers opening files, folders and the desktop, browsing, the read-ahead cache, shuffle, full
 * screen, zoom and drag, and rotation. It also covers fit modes, resize quality, the information
 * layer, delete to trash, drag and drop, saved settings and quitting. Most tests build images in a
 * fresh temp folder and open them with Open, which first removes the ini so each form starts from
 * defaults. Assertions read files, curIndex, curZoom, curPos, the shown BitmapCache and the title,
 * which carries index, name, size and zoom.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using static ZallaNia.Tests.Helpers;

namespace ZallaNia.Tests
{
	public class ViewFormTests
	{
		[Fact]
		public void OpenFile()
		{
			string dir = TempDir();
			Image(dir, "a.jpg", 320, 200, Color.Red);
			string b = Image(dir, "b.png", 100, 300, Color.Blue);
			File.WriteAllText(Path.Combine(dir, "c.txt"), "text");
			string bad = Path.Combine(dir, "bad.jpg");
			File.WriteAllText(bad, "not an image");

			using (ViewForm form = Open(b))
			{
				ArrayList files = Get<ArrayList>(form, "files");
				// Of the four files only c.txt is left out; bad.jpg is listed even though it can't
				// be decoded.
				Assert.Equal(3, files.Count);
				Assert.DoesNotContain(Path.Combine(dir, "c.txt"), files.ToArray());
				int i = Get<int>(form, "curIndex");
				Assert.Equal(b, files[i]);
				// For example "ZallaNia - [2/3] b.png (100x300) 45%" when b.png sorts second; the
				// percent depends on the window.
				Assert.Matches("^ZallaNia - \\[" + (i + 1) + "/3\\] b\\.png \\(100x300\\) \\d+%$", form.Text);

				Call(form, "SetFileName", bad);
				// A file that fails to decode leaves no bitmap, and the title ends with the error
				// marker.
				Assert.Null(Shown(form).Bmp);
				Assert.EndsWith("bad.jpg-- 表示できません --", form.Text);
				// Rotating and zooming with no bitmap must not throw.
				Key(form, Keys.OemCloseBrackets);
				Key(form, Keys.D1 | Keys.Alt);
			}
		}

		[Fact]
		public void OpenFileFitsShownWindow()
		{
			using (ViewForm form = Open(Image(TempDir(), "a.png", 320, 200, Color.Red)))
			{
				form.Show();
				Pump();
				// Once shown, fitting scales the 320-pixel width to the client width, allowing one
				// pixel of rounding.
				Assert.InRange(320 * Get<float>(form, "curZoom"), form.ClientSize.Width - 1, form.ClientSize.Width);
				// The title's percent is zoom × 100 truncated, e.g. 1.234 gives 123%.
				Assert.Contains("(320x200) " + (int)(Get<float>(form, "curZoom") * 100) + "%", form.Text);
			}
		}

		[Fact]
		public void OpenFolder()
		{
			string dir = TempDir();
			Directory.CreateDirectory(Path.Combine(dir, "sub"));
			string a = Image(dir, "a.jpg", 32, 32, Color.Red);
			string b = Image(Path.Combine(dir, "sub"), "b.png", 32, 32, Color.Blue);
			File.WriteAllText(Path.Combine(dir, "c.txt"), "text");

			using (ViewForm form = Open(dir))
			{
				ArrayList files = Get<ArrayList>(form, "files");
				// Images in subfolders are included and c.txt is not; the order isn't checked,
				// hence the sort.
				Assert.Equal(new[] { a, b }, files.Cast<string>().OrderBy(f => f));
				Assert.Equal(0, Get<int>(form, "curIndex"));
				Assert.Equal(files[0], Shown(form).FilePath);
				Assert.NotNull(Shown(form).Bmp);
			}
			using (ViewForm form = Open(TempDir()))
			{
				// An empty folder gives an empty list, and a missing path then leaves only the
				// title prefix.
				Assert.Empty(Get<ArrayList>(form, "files"));
				Call(form, "SetFileName", Path.Combine(dir, "missing"));
				Assert.Equal("ZallaNia - ", form.Text);
			}
		}

		[Fact]
		public void Desktop()
		{
			using (Form marker = new Form())
			{
				marker.FormBorderStyle = FormBorderStyle.None;
				marker.StartPosition = FormStartPosition.Manual;
				// A borderless lime window at a known place lets the capture be checked pixel by
				// pixel.
				marker.Bounds = new Rectangle(100, 120, 60, 40);
				marker.BackColor = Color.Lime;
				marker.Show();
				Pump();
				ViewForm form = new ViewForm();
				Get<ArrayList>(form, "files").Clear(); // 引数なしで起動したときのように(テストの引数はランナーのもの)
				Call(form, "ShowDesktopImage");
				Bitmap bmp = Shown(form).Bmp;
				Assert.Equal(Screen.PrimaryScreen.Bounds.Size, bmp.Size);
				// (130,140) lies inside the marker (x 100–160, y 120–160); (90,140) lies left of
				// it.
				Assert.Equal(Color.Lime.ToArgb(), bmp.GetPixel(130, 140).ToArgb());
				Assert.NotEqual(Color.Lime.ToArgb(), bmp.GetPixel(90, 140).ToArgb());

				Key(form, Keys.Space);
				// Space with a single entry must keep the same capture object.
				Assert.Same(bmp, Shown(form).Bmp);
				Assert.StartsWith("ZallaNia - [1/1] -- デスクトップ -- (", form.Text);
				form.Dispose();
			}
		}

		[Fact]
		public void BrowseWrapsRound()
		{
			string dir = TempDir();
			foreach (string name in new[] { "a.png", "b.png", "c.png" })
			{
				Image(dir, name, 32, 32, Color.Red);
			}
			using (ViewForm form = Open(dir))
			{
				ArrayList files = Get<ArrayList>(form, "files");
				Func<int> index = () => Get<int>(form, "curIndex");
				// From index 0 of three, Left wraps to 2 and Right wraps back to 0.
				Key(form, Keys.Left);
				Assert.Equal(2, index());
				Assert.Equal(files[2], Shown(form).FilePath);
				Key(form, Keys.Right);
				Assert.Equal(0, index());
				Key(form, Keys.Space);
				Assert.Equal(1, index());
				Key(form, Keys.Space | Keys.Shift);
				Assert.Equal(0, index());
				// A negative wheel delta moves forward and a positive one moves back.
				Call(form, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
				Assert.Equal(1, index());
				Call(form, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
				Assert.Equal(0, index());
				// Back and Next share one handler, which takes the direction from the sender.
				Call(form, "menuNavi_Click", Get<MenuItem>(form, "menuBack"), null);
				Assert.Equal(2, index());
				Call(form, "menuNavi_Click", Get<MenuItem>(form, "menuNext"), null);
				Assert.Equal(0, index());
			}
		}

		[Fact]
		public void CacheReadsAheadAndKeepsFive()
		{
			string dir = TempDir();
			for (int i = 0; i < 7; i++)
			{
				Image(dir, i + ".png", 32, 32, Color.Red);
			}
			ViewForm form = Open(dir);
			form.Show();
			Pump();
			ArrayList files = Get<ArrayList>(form, "files");
			Func<int, int> find = i => (int)Call(form, "FindCache", files[i]);
			// With the first image shown, the next two are read ahead but not the third.
			Assert.NotEqual(-1, find(1));
			Assert.NotEqual(-1, find(2));
			Assert.Equal(-1, find(3));

			// Six steps right from 0 reach the last image, index 6.
			for (int i = 0; i < 6; i++)
			{
				Key(form, Keys.Right);
				Pump();
			}
			ArrayList cache = Get<ArrayList>(form, "bmpCache");
			// The cache stays at five entries with the shown image first, and the first file has
			// been dropped.
			Assert.Equal(5, cache.Count);
			Assert.Same(Shown(form), cache[0]);
			Assert.Equal(files[6], Shown(form).FilePath);
			Assert.Equal(-1, find(0));
			form.Close();
		}

		[Fact]
		public void Shuffle()
		{
			string dir = TempDir();
			for (int i = 0; i < 10; i++)
			{
				Image(dir, i + ".png", 16, 16, Color.Red);
			}
			using (ViewForm form = Open(dir))
			{
				ArrayList files = Get<ArrayList>(form, "files");
				string[] before = files.Cast<string>().ToArray();
				// Moving to index 1 first shows that shuffling resets to the start.
				Key(form, Keys.Right);
				Get<MenuItem>(form, "menuShuffle").PerformClick();
				// With ten files the chance of the same order is 1 in 10!, about 1 in 3.6 million.
				Assert.NotEqual(before, files.Cast<string>());
				Assert.Equal(before.OrderBy(f => f), files.Cast<string>().OrderBy(f => f));
				Assert.Equal(0, Get<int>(form, "curIndex"));
				Assert.Equal(files[0], Shown(form).FilePath);
			}
		}

		[Fact]
		public void FullScreen()
		{
			string dir = TempDir();
			ViewForm form = Open(Image(dir, "a.png", 320, 200, Color.Red));
			form.Show();
			Pump();
			// The windowed bounds are kept so the test can check they come back after full screen.
			Rectangle normal = form.Bounds;
			Key(form, Keys.Enter);
			Assert.True(Options(form).FullScreen);
			Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
			Assert.Equal(Screen.PrimaryScreen.Bounds, form.Bounds);
			Graphics g;
			Bitmap bmp = Paint(form, out g);
			// Somewhere in the top-left 200×20 area a pixel must be brighter than 0.9, which
			// neither the red half (brightness 0.5) nor black reaches.
			Assert.Contains(Enumerable.Range(0, 200 * 20), i => bmp.GetPixel(i % 200, i / 200).GetBrightness() > 0.9f);

			// In full screen Escape only leaves full screen, while in Quit it closes a windowed
			// form.
			Key(form, Keys.Escape);
			Assert.False(Options(form).FullScreen);
			Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
			Assert.Equal(normal, form.Bounds);
			// Double-click and the menu item toggle the same mode.
			Call(form, "ViewForm_DoubleClick", form, EventArgs.Empty);
			Assert.True(Options(form).FullScreen);
			Get<MenuItem>(form, "menuFullScreen").PerformClick();
			Assert.False(Options(form).FullScreen);
			form.Close();
		}

		[Fact]
		public void ZoomAndMove()
		{
			ViewForm form = Open(Image(TempDir(), "a.png", 320, 200, Color.Red));
			Func<float> zoom = () => Get<float>(form, "curZoom");
			float fit = zoom();
			// Alt+1 and Alt+3 set fixed zooms of 50% and 200%; 2 without Alt changes nothing.
			Key(form, Keys.D1 | Keys.Alt);
			Assert.Equal(0.5f, zoom());
			Assert.EndsWith("(320x200) 50%", form.Text);
			Key(form, Keys.D3 | Keys.Alt);
			Assert.Equal(2.0f, zoom());
			Key(form, Keys.D2);
			Assert.Equal(2.0f, zoom());
			Get<MenuItem>(form, "menuZoom100").PerformClick();
			Assert.Equal(1.0f, zoom());
			// F returns to the fit zoom computed on open.
			Key(form, Keys.F);
			Assert.Equal(fit, zoom());

			// Dragging 50 pixels down with the right button adds 1.0 to the zoom.
			Mouse(form, "Down", MouseButtons.Right, 100, 100);
			Mouse(form, "Move", MouseButtons.Right, 100, 150);
			Assert.Equal(fit + 1.0f, zoom(), 3);
			Mouse(form, "Up", MouseButtons.Right, 100, 150);
			Point pos = Get<Point>(form, "curPos");
			// A left drag of (10, 5) moves the image by twice that, (20, 10).
			Mouse(form, "Down", MouseButtons.Left, 100, 100);
			Mouse(form, "Move", MouseButtons.Left, 110, 105);
			Mouse(form, "Up", MouseButtons.Left, 110, 105);
			Assert.Equal(new Point(pos.X + 20, pos.Y + 10), Get<Point>(form, "curPos"));
			form.Dispose();
		}

		[Fact]
		public void Rotate()
		{
			using (ViewForm form = Open(Image(TempDir(), "a.jpg", 320, 200, Color.Red)))
			{
				Graphics g;
				Paint(form, out g);
				// ] turns 320×200 into 200×320, and the red left half lands on top, so the turn is
				// clockwise.
				Key(form, Keys.OemCloseBrackets);
				Bitmap bmp = Shown(form).Bmp;
				Assert.Equal(new Size(200, 320), bmp.Size);
				// JPEG shifts colors slightly, hence R > 200 rather than an exact value.
				Assert.True(bmp.GetPixel(100, 10).R > 200);
				// The rotated 320-pixel side now fits the client height, within a pixel.
				Assert.InRange(320 * Get<float>(form, "curZoom"), form.ClientSize.Height - 1, form.ClientSize.Height);

				// Two left turns from +90 leave -90, which puts the red half at the bottom.
				Get<MenuItem>(form, "menuRotateLeft").PerformClick();
				Key(form, Keys.OemOpenBrackets);
				Assert.Equal(-90, Shown(form).Rotated);
				Assert.True(Shown(form).Bmp.GetPixel(100, 310).R > 200);
			}
		}

		[Fact]
		public void InitialDisplaySize()
		{
			string dir = TempDir();
			string small = Image(dir, "small.jpg", 100, 50, Color.Red);
			string large = Image(dir, "large.png", 2000, 1000, Color.Red);
			using (ViewForm form = Open(small))
			{
				// Chooses the display-size mode, then loads the image so the mode applies to it,
				// and returns the zoom.
				Func<string, string, float> zoom = (menu, path) =>
				{
					Get<MenuItem>(form, menu).PerformClick();
					Call(form, "SetFileName", path);
					return Get<float>(form, "curZoom");
				};
				// Normal keeps 100% even for 2000×1000, Fit enlarges the small image, and
				// LargerFit enlarges nothing but shrinks large ones.
				Assert.Equal(1.0f, zoom("menuSizeNormal", large));
				Assert.True(zoom("menuSizeFit", small) > 1.0f);
				Assert.Equal(1.0f, zoom("menuSizeLargerFit", small));
				Assert.True(zoom("menuSizeLargerFit", large) < 1.0f);
				// In the default window RightFit leaves the 100×50 image unrotated.
				Assert.True(zoom("menuSizeRightFit", small) > 1.0f);
				Assert.Equal(0, Shown(form).Rotated);
				Graphics g;
				Paint(form, out g);

				// A tall 300×500 client makes RightFit turn the small image by +90 to 50×100; the
				// zoom is min(300/50, 500/100) = min(6, 5) = 5.
				form.ClientSize = new Size(300, 500);
				zoom("menuSizeRightFit", small);
				Assert.Equal(90, Shown(form).Rotated);
				Assert.Equal(new Size(50, 100), Shown(form).Bmp.Size);
				Assert.Equal(5.0f, Get<float>(form, "curZoom"));
				// LeftFit turns the other way, to -90.
				zoom("menuSizeLeftFit", large);
				Assert.Equal(-90, Shown(form).Rotated);
			}
		}

		[Fact]
		public void ResizeQuality()
		{
			using (ViewForm form = Open(Image(TempDir(), "a.png", 32, 32, Color.Red)))
			{
				// Each quality menu item is paired with the interpolation mode expected on the
				// Graphics used for painting.
				foreach (var q in new[] { Tuple.Create("menuQuorityLow", InterpolationMode.NearestNeighbor), Tuple.Create("menuQuorityMiddle", InterpolationMode.Low), Tuple.Create("menuQuorityHigh", InterpolationMode.HighQualityBicubic) })
				{
					Get<MenuItem>(form, q.Item1).PerformClick();
					Graphics g;
					Paint(form, out g);
					// The expected mode is set on a Graphics and read back, so both sides go
					// through the same setter and getter.
					Graphics expected = Graphics.FromImage(new Bitmap(1, 1));
					expected.InterpolationMode = q.Item2;
					Assert.Equal(expected.InterpolationMode, g.InterpolationMode);
				}
			}
		}

		[Fact]
		public void InformationLayer()
		{
			string path = Path.Combine(TempDir(), "exif.jpg");
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exif.jpg"), path);
			using (ViewForm form = Open(path))
			{
				// The sample has EXIF, so there is info text to draw.
				Assert.Contains("02メーカー", Exif.MakeBmpInfoText(Shown(form).Bmp).Keys.Cast<string>());
				Graphics g;
				int h = form.ClientSize.Height;
				// A bottom-left pixel is sampled with no layer drawn, for comparison later.
				Color plain = Paint(form, out g).GetPixel(8, h - 8);
				// In the default mode, moving near the bottom-left corner shows the info and
				// moving away to (200, 10) hides it.
				Mouse(form, "Move", MouseButtons.None, 10, h - 10);
				Assert.True(Get<bool>(form, "infoVisible"));
				Mouse(form, "Move", MouseButtons.None, 200, 10);
				Assert.False(Get<bool>(form, "infoVisible"));

				Get<MenuItem>(form, "menuInfoOn").PerformClick();
				Bitmap shown = Paint(form, out g);
				Bitmap layer = Get<Bitmap>(form, "curBmpInfo");
				Assert.NotNull(layer);
				int height = layer.Height;
				// Some pixel across the layer's middle row differs from the plain sample, so the
				// layer was drawn.
				Assert.Contains(Enumerable.Range(0, layer.Width), x => shown.GetPixel(x, h - height / 2).ToArgb() != plain.ToArgb());

				Options(form).InfoFontSize = 20;
				// Remaking drops the cached layer; the next paint builds it again, taller with the
				// larger font.
				Call(form, "RemakeBitmapInfoLayer");
				Assert.Null(Get<Bitmap>(form, "curBmpInfo"));
				Paint(form, out g);
				Assert.True(Get<Bitmap>(form, "curBmpInfo").Height > height);
			}
		}

		[Fact]
		public void DeleteSendsToTrash()
		{
			string data = TempDir();
			// XDG_DATA_HOME sends the trash into a temp folder with the freedesktop layout
			// Trash/files.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
			string path = Image(TempDir(), "a.png", 16, 16, Color.Red);
			using (ViewForm form = Open(path))
			{
				Key(form, Keys.Delete);
				Assert.False(File.Exists(path));
				Assert.True(File.Exists(Path.Combine(data, "Trash", "files", "a.png")));
				// Deleting a file that no longer exists returns false.
				Assert.False(PeldeNo.Taltedor.DeleteFile(path));
			}
		}

		[Fact]
		public void DropFileUrlAndBitmap()
		{
			string dir = TempDir();
			string a = Image(dir, "a.png", 30, 20, Color.Red);
			Image(dir, "b.png", 30, 20, Color.Red);
			using (ViewForm form = new ViewForm())
			{
				// Calls the drop handler directly with the given data object.
				Action<DataObject> drop = data => Call(form, "ViewForm_DragDrop", form, new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.Copy));
				drop(new DataObject(DataFormats.FileDrop, new[] { a }));
				// Dropping one file lists its whole folder (two images) and shows the dropped one.
				Assert.Equal(2, Get<ArrayList>(form, "files").Count);
				Assert.Equal(a, Shown(form).FilePath);

				string url;
				HttpListener listener = Listen(out url);
				// The server answers a single request with the PNG bytes of a.
				Task.Run(() =>
				{
					HttpListenerContext c = listener.GetContext();
					byte[] png = File.ReadAllBytes(a);
					c.Response.OutputStream.Write(png, 0, png.Length);
					c.Response.Close();
				});
				// A URL string is downloaded and shown as a one-item list.
				drop(new DataObject(url + "a.png"));
				listener.Stop();
				Assert.Equal(new Size(30, 20), Shown(form).Bmp.Size);
				Assert.StartsWith("ZallaNia - [1/1] a.png (30x20)", form.Text);
				// Text that isn't an address leaves the shown image unchanged.
				drop(new DataObject("not an address"));
				Assert.StartsWith("ZallaNia - [1/1] a.png (30x20)", form.Text);

				// Two odd widths are tried, and the red top-left pixel shows that rows and columns
				// come out neither flipped nor shifted.
				foreach (int w in new[] { 7, 9 })
				{
					MemoryStream bmp = new MemoryStream();
					using (Bitmap b = new Bitmap(w, 5))
					{
						b.SetPixel(0, 0, Color.Red);
						b.Save(bmp, System.Drawing.Imaging.ImageFormat.Bmp);
					}
					// Skipping the 14-byte BMP file header leaves the device-independent bitmap
					// that this data format carries.
					drop(new DataObject("DeviceIndependentBitmap", new MemoryStream(bmp.ToArray(), 14, (int)bmp.Length - 14)));
					Assert.Equal(new Size(w, 5), Shown(form).Bmp.Size);
					Assert.Equal(Color.Red.ToArgb(), Shown(form).Bmp.GetPixel(0, 0).ToArgb());
				}
			}
		}

		[Fact]
		public void SettingsSavedOnCloseAndReadAtStart()
		{
			string dir = TempDir();
			string a = Image(dir, "start.png", 320, 200, Color.Red);
			ViewForm form = Open(a);
			form.Show();
			// Non-default choices are made, and Close then writes them to the ini beside the
			// runner.
			Get<MenuItem>(form, "menuSizeNormal").PerformClick();
			Get<MenuItem>(form, "menuQuorityHigh").PerformClick();
			Get<MenuItem>(form, "menuInfoOn").PerformClick();
			Options(form).InfoFontSize = 14;
			Options(form).InfoFontBackColor = Color.Navy.ToArgb();
			form.Close();

			XmlDocument doc = new XmlDocument();
			doc.Load(OptionPath());
			// The Normal size item is stored as ZoomMode None.
			Assert.Equal("None", doc.DocumentElement["ZoomMode"].InnerText);
			// A new form, made without deleting the ini, must read back every saved value.
			using (ViewForm next = new ViewForm())
			{
				Options o = Options(next);
				Assert.Equal(ZoomModeOption.None, o.ZoomMode);
				Assert.Equal(ResizeQuorityOption.High, o.ResizeQuority);
				Assert.Equal(InfoVisibleOption.On, o.InfoVisible);
				Assert.Equal(14f, o.InfoFontSize);
				Assert.Equal(Color.Navy.ToArgb(), o.InfoFontBackColor);
			}

			// 次の起動では最初の画像から効く
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZallaNia.exe");
			// The program reads the ini beside its own executable, so the saved file is copied
			// there.
			File.Copy(OptionPath(), Path.ChangeExtension(exe, ".ini"), true);
			using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + a + "\"") { UseShellExecute = false }))
			{
				// xdotool waits for a window whose name contains start.png and prints its title.
				Process x = Process.Start(new ProcessStartInfo("xdotool", "search --sync --name start.png getwindowname") { UseShellExecute = false, RedirectStandardOutput = true });
				string title = x.StandardOutput.ReadToEnd().Trim();
				// The process is killed and the copied ini removed before asserting, so a failure
				// leaves neither behind.
				p.Kill();
				File.Delete(Path.ChangeExtension(exe, ".ini"));
				Assert.Equal("ZallaNia - [1/1] start.png (320x200) 100%", title);
			}
		}

		[Fact]
		public void ContextMenuShowsChoices()
		{
			ViewForm form = Open(Image(TempDir(), "a.png", 32, 32, Color.Red));
			form.Show();
			Get<MenuItem>(form, "menuSizeNormal").PerformClick();
			Get<MenuItem>(form, "menuQuorityHigh").PerformClick();
			bool popped = false;
			// メニューの表示は閉じるまで戻らないので、Popup の後で例外で抜ける
			Get<ContextMenu>(form, "contextMenu").Popup += (s, e) => { popped = true; throw new OperationCanceledException(); };
			// A right drag of 30 pixels is a zoom drag and shows no menu.
			Mouse(form, "Down", MouseButtons.Right, 10, 10);
			Mouse(form, "Up", MouseButtons.Right, 40, 10);
			Assert.False(popped);
			// A right click that moves only one pixel pops the menu, and the handler's exception
			// comes back through Call.
			Mouse(form, "Down", MouseButtons.Right, 10, 10);
			Assert.Throws<OperationCanceledException>(() => Mouse(form, "Up", MouseButtons.Right, 11, 11));
			Assert.True(popped);
			// Check marks follow the current options; info stays at Auto, the default, since the
			// ini was deleted.
			Assert.True(Get<MenuItem>(form, "menuSizeNormal").Checked);
			Assert.False(Get<MenuItem>(form, "menuSizeFit").Checked);
			Assert.True(Get<MenuItem>(form, "menuQuorityHigh").Checked);
			Assert.True(Get<MenuItem>(form, "menuInfoAuto").Checked);
			Assert.False(Get<MenuItem>(form, "menuFullScreen").Checked);
			form.Close();
		}

		[Fact]
		public void Quit()
		{
			string a = Image(TempDir(), "a.png", 32, 32, Color.Red);
			// Q, Escape and the Exit menu item must each close and dispose a shown, windowed form.
			foreach (Action<ViewForm> quit in new Action<ViewForm>[] { f => Key(f, Keys.Q), f => Key(f, Keys.Escape), f => Get<MenuItem>(f, "menuExit").PerformClick() })
			{
				ViewForm form = Open(a);
				form.Show();
				quit(form);
				Assert.True(form.IsDisposed);
			}
		}
	}
}
