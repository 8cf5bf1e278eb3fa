/*
 * Loads a sample JPEG with known EXIF tags and checks the text Exif.MakeBmpInfoText builds for
 * each tag under its sorted key. It then edits two tags in memory and reads the text again.
 */
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace ZallaNia.Tests
{
	public class ExifTests
	{
		// exif.jpg: little-endian EXIF written by exiftool (Make, Model, DateTimeOriginal, ISO, ExposureTime, FNumber, FocalLength 35, SubjectDistance 2.5)
		[Fact]
		public void MakeBmpInfoTextReadsTheTags()
		{
			string path = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "exif.jpg");
			using (Bitmap bmp = new Bitmap(path))
			{
				SortedList list = Exif.MakeBmpInfoText(bmp);
				// String tags can carry trailing NUL padding, so they are trimmed before
				// comparing.
				Assert.Equal("Maker", ((string)list["02メーカー"]).TrimEnd('\0'));
				Assert.Equal("Model1", ((string)list["03モデル"]).TrimEnd('\0'));
				Assert.Equal("2024/5/6 (月) 07:08:09", list["20撮影日時"]);
				Assert.Equal("200", list["24ISO感度"]);
				Assert.Equal("1/250 秒", list["25露光時間"]);
				Assert.Equal("F/2.8", list["27F値"]);
				Assert.Equal("35 mm", list["2a焦点距離"]);
				Assert.Equal("2.5 m", list["29被写体までの距離"]);
				// 16 × 12 = 192 pixels, which is 0.000192 megapixels and prints as 0.00M.
				Assert.Equal("16 x 12 (0.00M)", list["22サイズ"]);

				// 分母が 0 の露光時間と、縦のないサイズ横
				PropertyItem p = bmp.GetPropertyItem(0x829a);
				// Eight bytes make one little-endian rational with numerator 1 and denominator 0,
				// which must print as "1/0 秒" without throwing.
				p.Value = new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 };
				bmp.SetPropertyItem(p);
				p.Id = 0xA002;
				p.Type = 3;
				p.Len = 2;
				// One 16-bit value of 16, with no matching height; the size text must stay 16 x
				// 12.
				p.Value = new byte[] { 16, 0 };
				bmp.SetPropertyItem(p);
				list = Exif.MakeBmpInfoText(bmp);
				Assert.Equal("1/0 秒", list["25露光時間"]);
				Assert.Equal("16 x 12 (0.00M)", list["22サイズ"]);
			}
		}
	}
}
