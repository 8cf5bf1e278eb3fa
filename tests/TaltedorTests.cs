/*
 * Tests the static helpers in Taltedor: sound playback against a fake Windows folder, HTTP
 * fetching from a local HttpListener, and the XML write and read pairs for drawing types and plain
 * values. The HTTP test covers a normal page, a conditional request, a 404 and a stopped server.
 * The XML test also checks that missing or unreadable elements fall back to the given default.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using PeldeNo;
using Xunit;
using static ZallaNia.Tests.Helpers;

namespace ZallaNia.Tests
{
	public class TaltedorTests
	{
		[Fact]
		public void PlaySound()
		{
			string windir = TempDir();
			// WINDIR points at a temp folder whose media folder holds a minimal RIFF/WAVE header
			// saved as chimes.wav.
			Environment.SetEnvironmentVariable("WINDIR", windir);
			Directory.CreateDirectory(Path.Combine(windir, "media"));
			string wave = Path.Combine(windir, "media", "chimes.wav");
			File.WriteAllBytes(wave, Encoding.ASCII.GetBytes("RIFF\x24\0\0\0WAVEfmt "));

			Assert.NotEqual(0, Taltedor.PlaySound(wave, true));
			// The bare name "chimes" is expected to be found as that file.
			Assert.NotEqual(0, Taltedor.PlaySound("chimes", true, false));
			// With the third argument false a missing file throws; the two-argument call returns 0
			// instead.
			Assert.Throws<Exception>(() => Taltedor.PlaySound("missing.wav", true, false));
			Assert.Equal(0, Taltedor.PlaySound("missing.wav", true));
		}

		[Fact]
		public void GetWebPage()
		{
			string url;
			HttpListener listener = Listen(out url);
			string agent = null;
			Task.Run(() =>
			{
				// Exactly four requests are served, one for each GetWebPage call made before
				// listener.Stop.
				for (int i = 0; i < 4; i++)
				{
					HttpListenerContext c = listener.GetContext();
					agent = c.Request.UserAgent;
					if (c.Request.Url.AbsolutePath == "/missing")
					{
						c.Response.StatusCode = 404;
					}
					else if (c.Request.Headers["If-Modified-Since"] != null)
					{
						c.Response.StatusCode = 304;
					}
					else
					{
						c.Response.Headers["Last-Modified"] = "Sat, 01 Jun 2024 10:00:00 GMT";
						// The body is EUC-JP bytes, so the later check on page shows they were
						// decoded into the right text.
						byte[] body = Encoding.GetEncoding("euc-jp").GetBytes("日本語のページ");
						c.Response.ProtocolVersion = HttpVersion.Version10; // 接続を使い回さない HTTP/1.0 のサーバーのように
						c.Response.ContentLength64 = body.Length;
						c.Response.OutputStream.Write(body, 0, body.Length);
					}
					c.Response.Close();
				}
			});

			string page = null;
			// A year-1 value sends no If-Modified-Since, as the 200 reply shows; afterwards since
			// holds the server's Last-Modified.
			DateTime since = new DateTime(1, 1, 1);
			Assert.Equal(HttpStatusCode.OK, Taltedor.GetWebPage(url, ref page, "ZallaNiaTest", ref since));
			Assert.Equal("日本語のページ", page);
			Assert.Equal("ZallaNiaTest", agent);
			// Compared in UTC so the check holds whatever kind the returned time has.
			Assert.Equal(new DateTime(2024, 6, 1, 10, 0, 0, DateTimeKind.Utc), since.ToUniversalTime());
			Assert.Equal(HttpStatusCode.OK, Taltedor.GetWebPage(url, ref page));
			// Now that since is set, the request carries If-Modified-Since and the server answers
			// 304.
			Assert.Equal(HttpStatusCode.NotModified, Taltedor.GetWebPage(url, ref page, "ZallaNiaTest", ref since));
			Assert.Equal(HttpStatusCode.NotFound, Taltedor.GetWebPage(url + "missing", ref page));
			// On an error status, page still receives text, here containing the code.
			Assert.Contains("404", page);
			listener.Stop();
			// With the server stopped no status arrives, so the result is 0 while page still gets
			// some non-empty text.
			Assert.Equal((HttpStatusCode)0, Taltedor.GetWebPage(url, ref page));
			Assert.NotEqual("", page);
		}

		[Fact]
		public void XmlValuesRoundTrip()
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("root");
			Font font = new Font(FontFamily.GenericSansSerif, 12.5f, FontStyle.Bold);
			Taltedor.WriteXmlFromObj(doc, root, "font", font);
			Taltedor.WriteXmlFromObj(doc, root, "color", Color.FromArgb(128, 10, 20, 30));
			Taltedor.WriteXmlFromObj(doc, root, "point", new Point(3, -4));
			Taltedor.WriteXmlFromObj(doc, root, "size", new Size(640, 480));
			Taltedor.WriteXmlFromObj(doc, root, "int", 42);
			Taltedor.WriteXmlFromObj(doc, root, "bool", true);
			Taltedor.WriteXmlFromObj(doc, root, "text", "abc");
			// Colors are stored as RGB only: 10<<16 | 20<<8 | 30 = 660510. The alpha of 128 is
			// dropped, so the color reads back opaque.
			Assert.Equal(((10 << 16) | (20 << 8) | 30).ToString(), root["color"].InnerText);

			Font read = Taltedor.ReadXmlFont(root, "font", null);
			Assert.Equal(font.Name, read.Name);
			Assert.Equal(12.5f, read.Size);
			Assert.Equal(FontStyle.Bold, read.Style);
			Assert.Equal(Color.FromArgb(10, 20, 30), Taltedor.ReadXmlColor(root, "color", Color.Empty));
			Assert.Equal(new Point(3, -4), Taltedor.ReadXmlPoint(root, "point", Point.Empty));
			Assert.Equal(new Size(640, 480), Taltedor.ReadXmlSize(root, "size", Size.Empty));
			Assert.Equal(42, Taltedor.ReadXmlInt(root, "int", 0));
			Assert.True(Taltedor.ReadXmlBool(root, "bool", false));
			Assert.Equal("abc", Taltedor.ReadXmlString(root, "text", null));

			// 無い要素、読めない値は既定値
			Assert.Equal(7, Taltedor.ReadXmlInt(root, "text", 7));
			Assert.Equal(Color.Red, Taltedor.ReadXmlColor(root, "missing", Color.Red));
			// When the element can't be read as a font, the default object itself is returned.
			Assert.Same(font, Taltedor.ReadXmlFont(root, "int", font));
			Assert.Equal(new Point(1, 2), Taltedor.ReadXmlPoint(root, "missing", new Point(1, 2)));
			Assert.Equal(new Size(1, 2), Taltedor.ReadXmlSize(root, "int", new Size(1, 2)));
			Assert.True(Taltedor.ReadXmlBool(root, "missing", true));
			Assert.Equal("d", Taltedor.ReadXmlString(root, "missing", "d"));
		}
	}
}
