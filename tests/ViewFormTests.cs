using System.Collections;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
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
				Assert.Equal(3, files.Count);
				Assert.DoesNotContain(Path.Combine(dir, "c.txt"), files.ToArray());
				int i = Get<int>(form, "curIndex");
				Assert.Equal(b, files[i]);
				Assert.Matches("^ZallaNia - \\[" + (i + 1) + "/3\\] b\\.png \\(100x300\\) \\d+%$", form.Text);

				Call(form, "SetFileName", bad);
				Assert.Null(Get<BitmapCache>(form, "curBmp").Bmp);
				Assert.EndsWith("bad.jpg-- 表示できません --", form.Text);
			}
		}
	}
}
