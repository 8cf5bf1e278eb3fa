/*
 * Reflection and setup helpers shared by the test classes. They build ViewForm the way the program
 * does, reach its non-public fields and handlers, make temp folders and image files, pump
 * messages, paint offscreen and start a local HTTP server. Open and OptionPath tie every form test
 * to one ini file beside the runner.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZallaNia.Tests
{
	// ViewForm はプログラムと同じように作り、protected/private のメンバーはリフレクションで使う
	public static class Helpers
	{
		const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

		public static object Call(object target, string name, params object[] args)
		{
			// Picks the first method with the given name and argument count; argument types are
			// not compared.
			MethodInfo m = Array.Find(target.GetType().GetMethods(All), x => x.Name == name && x.GetParameters().Length == args.Length);
			try
			{
				return m.Invoke(target, args);
			}
			catch (TargetInvocationException e)
			{
				// Rethrows the handler's own exception so tests can assert on it, as the
				// context-menu test does with OperationCanceledException.
				throw e.InnerException;
			}
		}

		public static T Get<T>(object target, string name)
		{
			FieldInfo f = target.GetType().GetField(name, All);
			// A field is tried first, then a property of the same name.
			return (T)(f != null ? f.GetValue(target) : target.GetType().GetProperty(name, All).GetValue(target));
		}

		public static Options Options(ViewForm form)
		{
			return Get<Options>(form, "options");
		}

		public static BitmapCache Shown(ViewForm form)
		{
			return Get<BitmapCache>(form, "curBmp");
		}

		public static string TempDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), "zallania-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		// 左半分が color、右半分が黒の画像
		public static string Image(string dir, string name, int w, int h, Color color)
		{
			string path = Path.Combine(dir, name);
			using (Bitmap bmp = new Bitmap(w, h))
			{
				using (Graphics g = Graphics.FromImage(bmp))
				{
					g.Clear(Color.Black);
					g.FillRectangle(new SolidBrush(color), 0, 0, w / 2, h);
				}
				// Any name not ending in .png is written as JPEG.
				bmp.Save(path, name.EndsWith(".png") ? ImageFormat.Png : ImageFormat.Jpeg);
			}
			return path;
		}

		// 設定ファイルは実行ファイル(テストではランナー)の横
		public static string OptionPath()
		{
			return Path.ChangeExtension(Application.ExecutablePath, ".ini");
		}

		public static ViewForm Open(string path)
		{
			// Removing the ini makes each form start from default settings.
			File.Delete(OptionPath());
			ViewForm form = new ViewForm();
			Call(form, "SetFileName", path);
			return form;
		}

		public static void Key(ViewForm form, Keys keys)
		{
			Call(form, "ViewForm_KeyDown", form, new KeyEventArgs(keys));
		}

		public static void Mouse(ViewForm form, string e, MouseButtons button, int x, int y)
		{
			// e selects the handler: Down, Move or Up.
			Call(form, "ViewForm_Mouse" + e, form, new MouseEventArgs(button, 1, x, y, 0));
		}

		public static void Pump()
		{
			// Twenty rounds of 10 ms give queued messages and background reads time to run.
			for (int i = 0; i < 20; i++)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		// 描画結果 (OnPaintBackground と Paint) をビットマップに
		public static Bitmap Paint(ViewForm form, out Graphics g)
		{
			Bitmap bmp = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
			g = Graphics.FromImage(bmp);
			PaintEventArgs e = new PaintEventArgs(g, form.ClientRectangle);
			// Background first, then the Paint handler, as a real paint does; g is handed back so
			// callers can inspect its settings.
			Call(form, "OnPaintBackground", e);
			Call(form, "ViewForm_Paint", form, e);
			return bmp;
		}

		public static HttpListener Listen(out string url)
		{
			// Port 0 lets the system choose a free port, which is released again so HttpListener
			// can take it.
			TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
			tcp.Start();
			url = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port + "/";
			tcp.Stop();
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(url);
			listener.Start();
			return listener;
		}
	}
}
