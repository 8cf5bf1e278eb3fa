/*
 * Stand-in for the Windows DLLs that PeldeNo.Taltedor calls (User32.dll, user32.dll,
 * Shell32.dll, winmm.dll), for running ZallaNia on Linux under Mono.
 * Built by `dotnet build` into libUser32.so, libuser32.so, libShell32.so and libwinmm.so.
 * gdi32.dll (BitBlt) is libgdiplus, as Mono's config maps it.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <unistd.h>
#include <sys/stat.h>
#include <X11/Xlib.h>

int GdipCreateFromXDrawable_linux(Drawable d, Display *dpy, void **graphics);
int GdipDeleteGraphics(void *graphics);

/* Taltedor の SHFILEOPSTRUCT と同じ並び */
typedef struct
{
	void *hwnd;
	unsigned int wFunc;
	const char *pFrom;
	const char *pTo;
	unsigned int fFlags;
	unsigned int fAnyOperationsAborted;
	void *hNameMappings;
	const char *lpszProgressTitle;
} SHFILEOPSTRUCT;

static Display *display = NULL;

/* hWnd の X ウィンドウ(0 ならルートウィンドウ)の libgdiplus Graphics を返す */
void *GetDC(void *hWnd)
{
	void *graphics = NULL;
	if (display == NULL)
	{
		display = XOpenDisplay(NULL);
		if (display == NULL)
		{
			return NULL;
		}
	}
	Drawable d = hWnd ? (Drawable)hWnd : DefaultRootWindow(display);
	if (GdipCreateFromXDrawable_linux(d, display, &graphics) != 0)
	{
		return NULL;
	}
	return graphics;
}

void *ReleaseDC(void *hWnd, void *hDC)
{
	return (void *)(long)(hDC != NULL && GdipDeleteGraphics(hDC) == 0);
}

/* スピーカーの代わり: BEL を stderr に書く */
int MessageBeep(int type)
{
	return fputc('\a', stderr) != EOF && fflush(stderr) == 0;
}

static int make_dirs(char *path)
{
	for (char *p = strchr(path + 1, '/'); ; p = strchr(p + 1, '/'))
	{
		if (p != NULL)
		{
			*p = '\0';
		}
		int ok = mkdir(path, 0700) == 0 || errno == EEXIST;
		if (p == NULL || !ok)
		{
			return ok;
		}
		*p = '/';
	}
}

/* FO_DELETE (FOF_ALLOWUNDO): pFrom の各ファイルをゴミ箱 (Trash/files) へ移す */
int SHFileOperationA(SHFILEOPSTRUCT *op)
{
	char dir[4096], dest[4352];
	const char *data = getenv("XDG_DATA_HOME");
	if (data != NULL && *data != '\0')
	{
		snprintf(dir, sizeof(dir), "%s/Trash/files", data);
	}
	else
	{
		snprintf(dir, sizeof(dir), "%s/.local/share/Trash/files", getenv("HOME") ? getenv("HOME") : "");
	}
	if (op->wFunc != 3 || !make_dirs(dir))
	{
		return 1;
	}
	int failed = 0;
	for (const char *file = op->pFrom; *file != '\0'; file += strlen(file) + 1)
	{
		const char *name = strrchr(file, '/') ? strrchr(file, '/') + 1 : file;
		snprintf(dest, sizeof(dest), "%s/%s", dir, name);
		for (int n = 1; access(dest, F_OK) == 0; n++)
		{
			snprintf(dest, sizeof(dest), "%s/%s.%d", dir, name, n);
		}
		if (rename(file, dest) != 0)
		{
			failed = 1;
		}
	}
	return failed;
}

/* サウンドデバイスの代わり: RIFF/WAVE のファイルなら再生したものとする */
int sndPlaySoundA(const char *name, int flags)
{
	char header[12];
	FILE *f = name ? fopen(name, "rb") : NULL;
	if (f == NULL)
	{
		return 0;
	}
	size_t n = fread(header, 1, sizeof(header), f);
	fclose(f);
	return n == sizeof(header) && memcmp(header, "RIFF", 4) == 0 && memcmp(header + 8, "WAVE", 4) == 0;
}
