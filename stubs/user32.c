/* Stand-in for the Windows user32.dll under Mono on Linux: DestroyIcon only, for the
   libgdiplus icons that the shell32 stand-in makes. */
int GdipDisposeImage(void *image);

int DestroyIcon(void *icon)
{
	return icon != 0 && GdipDisposeImage(icon) == 0;
}
