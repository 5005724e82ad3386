/* Stand-in for the Windows shell32.dll under Mono on Linux: SHGetFileInfo only, as
   GallaVio.Library.ShellAPI calls it. Type names are made from the path ("File Folder",
   "TXT File", "File"); icons are blank libgdiplus images, 32 px or 16 px. */
#include <ctype.h>
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>

#define SHGFI_SMALLICON 0x1
#define SHGFI_ICON 0x100
#define SHGFI_TYPENAME 0x400
#define PixelFormat32bppARGB 0x26200A

typedef struct {
	void *hIcon;
	int iIcon;
	uint32_t dwAttributes;
	char szDisplayName[260];
	char szTypeName[80];
} SHFILEINFO;

typedef struct {
	uint32_t GdiplusVersion;
	void *DebugEventCallback;
	int SuppressBackgroundThread;
	int SuppressExternalCodecs;
} GdiplusStartupInput;

int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, void *output);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);
int GdipCreateHICONFromBitmap(void *bitmap, void **hicon);
int GdipDisposeImage(void *image);

static void *blank_icon(int size)
{
	static uintptr_t token;
	GdiplusStartupInput input = {1, 0, 0, 0};
	void *bitmap = 0, *icon = 0;

	if(!token)
		GdiplusStartup(&token, &input, 0);
	if(GdipCreateBitmapFromScan0(size, size, 0, PixelFormat32bppARGB, 0, &bitmap) != 0)
		return 0;
	GdipCreateHICONFromBitmap(bitmap, &icon);
	GdipDisposeImage(bitmap);
	return icon;
}

uintptr_t SHGetFileInfo(const char *path, uint32_t attributes, SHFILEINFO *info, unsigned size, unsigned flags)
{
	struct stat st;

	if(path == 0 || stat(path, &st) != 0)
		return 0;

	if(flags & SHGFI_TYPENAME)
	{
		const char *name = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
		const char *ext = strrchr(name, '.');
		if(S_ISDIR(st.st_mode))
			strcpy(info->szTypeName, "File Folder");
		else if(ext == 0 || ext[1] == 0 || strlen(ext) > 60)
			strcpy(info->szTypeName, "File");
		else
		{
			int i;
			for(i = 0; ext[i + 1]; i++)
				info->szTypeName[i] = toupper((unsigned char)ext[i + 1]);
			strcpy(info->szTypeName + i, " File");
		}
	}
	if(flags & SHGFI_ICON)
	{
		info->hIcon = blank_icon((flags & SHGFI_SMALLICON) ? 16 : 32);
		if(info->hIcon == 0)
			return 0;
	}
	return 1;
}
