/*
 * Stand-in for the Windows shell's Shell32.dll (SHGetFileInfo) and User32.dll (DestroyIcon),
 * which these machines lack. The build makes it into libShell32.so and libUser32.so beside the
 * program, where Mono looks for them. It gives blank icons: on Mono an HICON is a GDI+ bitmap,
 * so the icon is a transparent bitmap made with libgdiplus.
 */
#include <stddef.h>
#include <stdint.h>

#define SHGFI_ICON 0x100
#define SHGFI_SMALLICON 0x1
#define PIXEL_FORMAT_32BPP_ARGB 0x26200A

typedef struct
{
    void *hIcon;
    int iIcon;
    uint32_t dwAttributes;
    char szDisplayName[260];
    char szTypeName[80];
} SHFILEINFO;

int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, unsigned char *scan0, void **bitmap);
int GdipDisposeImage(void *image);

uintptr_t SHGetFileInfo(const char *path, uint32_t attributes, SHFILEINFO *info, uint32_t size, uint32_t flags)
{
    /* The shell's small icons are 16 pixels square, its large ones 32 */
    int side = (flags & SHGFI_SMALLICON) ? 16 : 32;
    info->hIcon = NULL;
    if (!(flags & SHGFI_ICON))
        return 1;
    return GdipCreateBitmapFromScan0(side, side, 0, PIXEL_FORMAT_32BPP_ARGB, NULL, &info->hIcon) == 0;
}

int DestroyIcon(void *icon)
{
    return GdipDisposeImage(icon) == 0;
}
