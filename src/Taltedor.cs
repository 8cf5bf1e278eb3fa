/*
 * Static helpers. They wrap Win32 calls for beeping, deleting to the Recycle Bin, playing sounds
 * and copying the screen. They also fetch web pages over HTTP GET and save or restore settings
 * values as XML elements. The PlaySound and GetWebPage overloads each funnel into their most
 * detailed version, filling in defaults. WriteXmlFromObj writes one child element per value, and
 * each ReadXml method expects that same element or attribute layout. Each reader falls back to the
 * caller's default when anything fails.
 */
using System;
using System.Net;
using System.Text;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace PeldeNo
{
	public class Taltedor
	#region プリヴェートメンバー宣言
	{
		/// <summary>
		/// Sequential layout with ANSI characters so the fields line up with the native structure
		/// that SHFileOperationA reads.
		/// </summary>
		[StructLayout( LayoutKind.Sequential, CharSet=CharSet.Ansi )]
		private struct SHFILEOPSTRUCT                // ファイル操作用の SHFILEOPSTRUCT 構造体
		{
			public IntPtr    hwnd;                   // ウィンドウハンドル
			public uint    wFunc;                  // 操作方法
			public IntPtr    pFrom;                  // 操作元ファイル
			public IntPtr    pTo;                    // 操作先ファイル
			public uint    fFlags;                 // 操作オプション
			public uint    fAnyOperationsAborted;  // '中止'されたか
			public IntPtr    hNameMappings;          // リネーム情報を格納した構造体の配列へのポインタ
			public IntPtr   lpszProgressTitle;      // プログレスダイアログボックスのタイトルバーに表示する文字列
		}

		private const int FO_DELETE = 3;           // 削除
		/// <summary>
		/// With this flag, a delete moves the file to the Recycle Bin instead of removing it
		/// outright.
		/// </summary>
		private const int FOF_ALLOWUNDO = 0x0040;  // アンドゥ可能に

		/// <summary>
		/// The private int overload is the native call. The public MessageBeep(MessageBeepType)
		/// below maps its enum to this value.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern int MessageBeep(int type);

		[DllImport("Shell32.dll")]
		private static extern int SHFileOperationA(ref SHFILEOPSTRUCT param);
		[DllImport("winmm.dll")]
		private static extern int sndPlaySoundA(string lpszSoundName,int uFlags);

		[DllImport("user32.dll")]
		public static extern int RegisterHotKey(System.IntPtr hwnd, int id, uint fsModifers, uint vk);

		[DllImport("User32.dll")]
		public static extern System.IntPtr GetDC(System.IntPtr hWnd);

		[DllImport("User32.dll")]
		public static extern System.IntPtr ReleaseDC(System.IntPtr hWnd, System.IntPtr hDC);

		[DllImport("gdi32.dll")]
		public static extern bool BitBlt(System.IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, System.IntPtr hdcSrc, int nXSrc, int nYSrc, uint dwrop);
	#endregion プリヴェートメンバー宣言


	#region システム API
    /// <summary>
    /// 指定したタイプのビープ音を鳴らす。
    /// </summary>
    /// <param name="type"></param>
    /// <returns>成功したら true。失敗したら false</returns>
	public static bool MessageBeep( MessageBeepType type )
	{
		// Starts at 0, so an enum value missing from the switch beeps like Ok.
		int i = 0;
		switch(type)
		{
			case MessageBeepType.Beep:
				i = -1;
				break;
			case MessageBeepType.IconAsterisk:
				i = 64;
				break;
			case MessageBeepType.IconExclamation:
				i = 48;
				break;
			case MessageBeepType.IconHand:
				i = 16;
				break;
			case MessageBeepType.IconQuestion:
				i = 32;
				break;
			case MessageBeepType.Ok:
				i = 0;
				break;
		}
		// The native call returns nonzero on success, which becomes true here.
		if (MessageBeep(i) != 0)
		{
			return true;
		}
		else
		{
			return false;
		}
	}

    /// <summary>
    /// ファイルを削除する。
    /// </summary>
    /// <param name="filename">削除するファイル名</param>
    /// <returns>成功したら true。失敗したら false</returns>
	public static bool DeleteFile( String filename ) // ファイル削除
	{
		SHFILEOPSTRUCT fileOp = new SHFILEOPSTRUCT();
		Encoding.ASCII.GetBytes(filename);
		fileOp.wFunc  = FO_DELETE; // 操作方法に FO_DELETE を指定
		// The pFrom list ends with an empty entry. The marshaler adds one NUL and the appended
		// "\0" supplies the second.
		fileOp.pFrom  = Marshal.StringToCoTaskMemAnsi(filename + "\0"); // ファイル名を指定(二重NUL終端)
		fileOp.fFlags = FOF_ALLOWUNDO;
		try
		{
			// SHFileOperation reports success as 0.
			return (SHFileOperationA(ref fileOp) == 0);
		}
		finally
		{
			// Freed in finally, so the unmanaged copy of the name is released even if the native
			// call throws.
			Marshal.FreeCoTaskMem(fileOp.pFrom);
		}
	}

    /// <summary>
    /// 指定したファイルを再生する。再生しているときは待つ。
    /// </summary>
    /// <param name="sSoundFile"></param>
    /// <param name="bSynchronous"></param>
    /// <returns></returns>
	public static int PlaySound(string sSoundFile,bool bSynchronous)
	{
		// Ignores errors by default, with no extra flags.
		return PlaySound(sSoundFile,bSynchronous,true);
	}

    /// <summary>
    /// 指定したファイルを再生する。再生しているときは待つ。
    /// </summary>
    /// <param name="sSoundFile"></param>
    /// <param name="bSynchronous"></param>
    /// <param name="bIgnoreErrors"></param>
    /// <returns></returns>
	public static int PlaySound(string sSoundFile,bool bSynchronous,bool bIgnoreErrors)
	{
		// No NODEFAULT, LOOP, NOSTOP or MEMORY flags.
		return PlaySound(sSoundFile,bSynchronous,false,false,false,false,bIgnoreErrors);
	}

    /// <summary>
    /// 波形オーディオを再生する詳細版。
    /// </summary>
    /// <param name="sSoundFile"></param>
    /// <param name="bSynchronous"></param>
    /// <param name="bNoDefault"></param>
    /// <param name="bLoop"></param>
    /// <param name="bNoStop"></param>
    /// <param name="bMemory"></param>
    /// <param name="bIgnoreErrors"></param>
    /// <returns></returns>
	public static int PlaySound(string sSoundFile,bool bSynchronous,
		bool bNoDefault,bool bLoop,bool bNoStop,bool bMemory,bool bIgnoreErrors)
	{

		int SND_SYNC	= 0x0000; //Play synchronously (default)
		int SND_ASYNC	= 0x0001; //Play asynchronously
		int SND_NODEFAULT	= 0x0002; //Don't use default sound
		int SND_MEMORY	= 0x0004; //lpszSoundName points to a memory file
		int SND_LOOP	= 0x0008; //Loop the sound until next sndPlaySound
		int SND_NOSTOP	= 0x0010; //Don't stop any currently playing sound
		string WinDir;

		// If the name is not an existing path, it is tried under WINDIR's media folder, first as
		// given and then with ".wav" appended. For example, "chimes" may resolve to the media
		// folder's chimes.wav.
		if(!System.IO.File.Exists(sSoundFile))
		{
			WinDir = System.Environment.GetEnvironmentVariable("WINDIR");
			// Adds a trailing separator when WINDIR lacks one, so the concatenated path is well
			// formed.
			if(WinDir.Substring(WinDir.Length-1,1) != Path.DirectorySeparatorChar.ToString())
			{
				WinDir += Path.DirectorySeparatorChar;
			}
			if(System.IO.File.Exists(WinDir + "media" + Path.DirectorySeparatorChar + sSoundFile))
			{
				sSoundFile = WinDir + "media" + Path.DirectorySeparatorChar + sSoundFile;
			}
			else if(System.IO.File.Exists(WinDir + "media" + Path.DirectorySeparatorChar + sSoundFile + ".wav"))
			{
				sSoundFile = WinDir + "media" + Path.DirectorySeparatorChar + sSoundFile + ".wav";
			}
		}

		// A file still missing after the fallback throws, unless errors are ignored. In that case
		// the unresolved name still goes to the native call.
		if(!System.IO.File.Exists(sSoundFile) && !bIgnoreErrors)
		{
			throw new System.Exception("Sound file doesn't exist.");
		}

		// Flags are combined by addition. Each constant is a distinct bit, so the sum equals a
		// bitwise OR. SND_SYNC is 0, so synchronous play adds nothing; asynchronous looping gives
		// 0x0009.
		int nFlags = 0;

		if(bSynchronous)
		{
			nFlags = SND_SYNC;
		}
		else
		{
			nFlags = SND_ASYNC;
		}

		if(bNoDefault)
		{
			nFlags = nFlags + SND_NODEFAULT;
		}

		if(bLoop)
		{
			nFlags = nFlags + SND_LOOP;
		}

		if(bNoStop)
		{
			nFlags = nFlags + SND_NOSTOP;
		}

		if(bMemory)
		{
			nFlags = nFlags + SND_MEMORY;
		}

		return sndPlaySoundA(sSoundFile,nFlags);
	}
	#endregion システム API

    #region Web関連
    /// <summary>
    /// Webページを取得する。
    /// </summary>
    /// <param name="url">URL</param>
    /// <param name="page">取得したページ</param>
    /// <param name="userAgent">UserAgent文字列</param>
    /// <param name="ifModifiedSince">最終更新時刻(時刻を指定した場合は指定時刻以降に更新されたときだけページを取得する。ページが更新されたときは時刻が更新される)</param>
    /// <returns>HTTPステータス(受信失敗したときは 0)</returns>
    public static HttpStatusCode GetWebPage(String url, ref String page,
        String userAgent, ref DateTime ifModifiedSince)
    {
        HttpWebResponse webRes;
        try
        {
            System.Diagnostics.Trace.WriteLine("GetWebPage: " + url);
            page = "";
            HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(url);
            webReq.Method = "GET";
            webReq.UserAgent = userAgent;
            webReq.AllowAutoRedirect = true;
            // DateTime(1,1,1) is the "not set" sentinel that the shorter overloads pass. Only
            // another value sends the If-Modified-Since header.
            if(ifModifiedSince != new DateTime(1,1,1)) //☆未設定なら指定しない。
            {
                webReq.IfModifiedSince = ifModifiedSince;
            }
            webRes = (HttpWebResponse)webReq.GetResponse();
            Stream resStream = webRes.GetResponseStream();
            // The body is always decoded as EUC-JP, whatever charset the response declares.
            System.IO.TextReader sr = new System.IO.StreamReader(resStream, Encoding.GetEncoding("x-euc-jp"));
            page = sr.ReadToEnd();
            sr.Close();
        }
        catch (WebException e)
        {
            // The message replaces the page text. When the server answered with an HTTP error
            // status, which for HttpWebRequest includes 304 Not Modified, that status is returned
            // and the response closed. Otherwise the result is 0.
            page = e.Message;
            if (e.Response is System.Net.HttpWebResponse)
            {
                webRes = (System.Net.HttpWebResponse)e.Response;
                HttpStatusCode status = webRes.StatusCode;
                webRes.Close();
                return status;
            }
            else
            {
                return 0;
            }
        }
        catch (Exception e)
        {
            page = e.Message;
            return 0;
        }

        //ステータスコード200：OK
        //ステータスコード301：ページが移動した
        //ステータスコード302：リダイレクト
        //ステータスコード304：クライアント側に保存されているキャッシュと同じ（更新はない）
        //ステータスコード404：ページが見つからない

        ifModifiedSince = webRes.LastModified;

        // On success, ifModifiedSince has just been replaced by the response's LastModified.
        // Passing it back on the next call asks only for a newer page.
        return webRes.StatusCode;
    }

    /// <summary>
    /// Webページを取得する
    /// </summary>
    /// <param name="url">URL</param>
    /// <param name="page">取得したページ</param>
    /// <param name="userAgent">UserAgent文字列</param>
    /// <returns>HTTPステータス(受信失敗したときは 0)</returns>
    public static HttpStatusCode GetWebPage(String url, ref String page, String userAgent)
    {
        // The sentinel means no If-Modified-Since header is sent. The updated time is discarded.
        DateTime ifModifiedSince = new DateTime(1, 1, 1);
        return GetWebPage(url, ref page, userAgent, ref ifModifiedSince);
    }

    /// <summary>
    /// Webページを取得する。
    /// </summary>
    /// <param name="url">URL</param>
    /// <param name="page">取得したページ</param>
    /// <returns>HTTPステータス(受信失敗したときは 0)</returns>
    public static HttpStatusCode GetWebPage(String url, ref String page)
    {
        DateTime ifModifiedSince = new DateTime(1, 1, 1);
        // A null user agent leaves the request's User-Agent unset.
        return GetWebPage(url, ref page, null, ref ifModifiedSince);
    }
    #endregion Web関連

    #region XML入出力関連
    /// <summary>
    /// Creates a child element named name under elm. It stores a Font as name, size and style
    /// attributes, a Point as X/Y, a Size as Width/Height, a Color as decimal text, and anything
    /// else via ToString.
    /// </summary>
    public static void WriteXmlFromObj(XmlDocument doc, XmlElement elm, String name, object v)
    {
        XmlElement elmSettingOption = doc.CreateElement(name);
        if (v is System.Drawing.Font)
        {
            System.Drawing.Font f = (System.Drawing.Font)v;
            XmlAttribute att = doc.CreateAttribute("name");
            att.Value = f.Name;
            elmSettingOption.Attributes.Append(att);
            att = doc.CreateAttribute("size");
            att.Value = f.Size.ToString();
            elmSettingOption.Attributes.Append(att);
            att = doc.CreateAttribute("style");
            att.Value = ((int)f.Style).ToString();
            elmSettingOption.Attributes.Append(att);
            elm.AppendChild(elmSettingOption);
        }
        else if (v is System.Drawing.Color)
        {
            int n = ((System.Drawing.Color)v).ToArgb();
            // The alpha channel is dropped and the RGB value is written in decimal. For example,
            // white, 0xFFFFFFFF, is written as "16777215".
            elmSettingOption.InnerText = ((uint)n & 0xFFFFFF).ToString();
            elm.AppendChild(elmSettingOption);
        }
        else if (v is System.Drawing.Point)
        {
            System.Drawing.Point p = (System.Drawing.Point)v;
            XmlAttribute att = doc.CreateAttribute("X");
            att.Value = p.X.ToString();
            elmSettingOption.Attributes.Append(att);
            att = doc.CreateAttribute("Y");
            att.Value = p.Y.ToString();
            elmSettingOption.Attributes.Append(att);
            elm.AppendChild(elmSettingOption);
        }
        else if (v is System.Drawing.Size)
        {
            System.Drawing.Size p = (System.Drawing.Size)v;
            XmlAttribute att = doc.CreateAttribute("Width");
            att.Value = p.Width.ToString();
            elmSettingOption.Attributes.Append(att);
            att = doc.CreateAttribute("Height");
            att.Value = p.Height.ToString();
            elmSettingOption.Attributes.Append(att);
            elm.AppendChild(elmSettingOption);
        }
        else
        {
            // A bool is written as "True" or "False", which ReadXmlBool compares
            // case-insensitively.
            elmSettingOption.InnerText = v.ToString();
            elm.AppendChild(elmSettingOption);
        }

    }

    public static bool ReadXmlBool(XmlElement elm, String name, bool defaultValue)
    {
        try
        {
            // A missing element makes elm[name] null, so this line throws and the default is
            // returned. Any present text other than "true" gives false, not the default.
            if (elm[name].InnerText.ToLower() == "true")
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        catch
        {
            return defaultValue;
        }
    }

    public static String ReadXmlString(XmlElement elm, String name, String defaultValue)
    {
        try
        {
            return elm[name].InnerText;
        }
        catch
        {
            return defaultValue;
        }
    }

    public static int ReadXmlInt(XmlElement elm, String name, int defaultValue)
    {
        try
        {
            // Text that is not an integer, or is out of Int32 range, makes Convert throw, and the
            // default is returned.
            return Convert.ToInt32(elm[name].InnerText);
        }
        catch
        {
            return defaultValue;
        }
    }

    public static System.Drawing.Color ReadXmlColor(XmlElement elm, String name, System.Drawing.Color defaultValue)
    {
        try
        {
            // Masked to 24 bits, then rebuilt with alpha forced to 255. For example, "16777215"
            // gives opaque white.
            int c = (int)Convert.ToUInt32(elm[name].InnerText) & 0xffffff;
            return System.Drawing.Color.FromArgb(255, (c >> 16) & 0xff, (c >> 8) & 0xff, c & 0xff);
        }
        catch
        {
            return defaultValue;
        }
    }

    public static System.Drawing.Font ReadXmlFont(XmlElement elm, String name, System.Drawing.Font defaultValue)
    {
        try
        {
            XmlElement e = elm[name];
            string font = e.Attributes["name"].Value;
            // The size is parsed in the current culture, matching the culture-dependent ToString
            // used when writing, so both sides must run under the same culture.
            float fontSize = (float)Convert.ToDouble(e.Attributes["size"].Value);
            // The style was saved as its integer flags and is cast straight back.
            System.Drawing.FontStyle fontStyle = (System.Drawing.FontStyle)Convert.ToInt32(e.Attributes["style"].Value);
            return new System.Drawing.Font(font, fontSize, fontStyle);
        }
        catch
        {
            return defaultValue;
        }
    }

    public static System.Drawing.Point ReadXmlPoint(XmlElement elm, String name, System.Drawing.Point defaultValue)
    {
        try
        {
            // Reads the X and Y attributes written for a Point. A missing attribute throws and
            // returns the default.
            XmlElement p = elm[name];
            return new System.Drawing.Point(
                Convert.ToInt32(p.Attributes["X"].Value),
                Convert.ToInt32(p.Attributes["Y"].Value));
        }
        catch
        {
            return defaultValue;
        }
    }

    public static System.Drawing.Size ReadXmlSize(XmlElement elm, String name, System.Drawing.Size defaultValue)
    {
        try
        {
            // Reads the Width and Height attributes written for a Size.
            XmlElement p = elm[name];
            return new System.Drawing.Size(
                Convert.ToInt32(p.Attributes["Width"].Value),
                Convert.ToInt32(p.Attributes["Height"].Value));
        } 
        catch
        {
            return defaultValue;
        }
    }

    #endregion XML入出力関連


    /// <summary>
    /// デスクトップのスクリーンショットを作成する（全画面）
    /// </summary>
    /// <returns>スクリーンショットが作られた Bitmap オブジェクト</returns>
    public static System.Drawing.Bitmap CreateDesktopBitmap()
    {
        // 画面サイズ取得
        int w = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
        // Only the primary screen is captured, and the bitmap is sized to its bounds.
        int h = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;

        // デスクトップウィンドウのデバイスコンテキスト取得
        IntPtr hWindowDC = GetDC(IntPtr.Zero);

        // ビットマップ作成
        System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(w, h);

        // グラフィックオブジェクト作成
        System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp);

        // グラフィックオブジェクトのデバイスコンテキスト取得
        IntPtr hDestDC = g.GetHdc();

        // This raster operation copies source pixels to the destination unchanged.
        const uint SRCCOPY = 0x00CC0020;

        // デバイスコンテキスト間でコピー
        BitBlt(hDestDC, 0, 0, w, h, hWindowDC, 0, 0, SRCCOPY);

        // デバイスコンテキスト解放
        g.ReleaseHdc(hDestDC);
        // The HDC is handed back before the Graphics is disposed, and the bitmap then holds the
        // copied pixels.
        g.Dispose();

        // The screen DC taken with GetDC is returned. The bitmap belongs to the caller, who must
        // dispose it.
        ReleaseDC(IntPtr.Zero, hWindowDC);

        return bmp;
    }
}
}
