/* Stand-in for the project's own D3D9NativeServices.dll (not in the first commit): the vsync
 * tracker, the Direct3D 9Ex presenter, DXVA-HD and the Direct3D-OpenCL interop, as a plain device
 * answers them. The display is a 60 Hz mode of 1125 scan lines (1080 visible, so the vertical blank
 * lasts 45 lines), timed on the clock Mono's Stopwatch reads (CLOCK_MONOTONIC in 100 ns ticks);
 * presents and resets succeed and show nothing; there is no DXVA-HD and no OpenCL interop, so the callers take their own error paths.
 * Built as libD3D9NativeServices.so, which Mono finds for [DllImport("D3D9NativeServices.dll")]. */
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

#define QPC_PER_SECOND 10000000.0
#define REFRESH_RATE 60.0
#define SCAN_LINES 1125
#define VISIBLE_LINES 1080
#define E_NOTIMPL 0x80004001u

static double Now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * QPC_PER_SECOND + ts.tv_nsec / 100;
}

static double Interval(void) { return QPC_PER_SECOND / REFRESH_RATE; }

int InitVSync(int adapter) { return adapter == 0; }
double GetVSyncIntervalQpc(void) { return Interval(); }
double GetQpcPerLine(void) { return Interval() / SCAN_LINES; }
double GetConfidence(void) { return 1.0; }
double GetRefreshRate(void) { return REFRESH_RATE; }
int64_t GetLastModeChangeQpc(void) { return 0; }
int GetScanLineCount(void) { return SCAN_LINES; }

/* The length of the vertical blank (the caller adds it to scan-out times). */
double GetVBlankQpc(void) { return (SCAN_LINES - VISIBLE_LINES) * GetQpcPerLine(); }

/* Refreshes start at whole multiples of the interval. */
int GetCurrentScanLine(void)
{
    double sinceRefresh = Now() - (int64_t) (Now() / Interval()) * Interval();
    return (int) (sinceRefresh / GetQpcPerLine()) % SCAN_LINES;
}

/* A presenter is only a handle: presenting takes no time. */
void *CreatePresenter(void *device) { return malloc(1); }
void ClosePresenter(void *presenter) { free(presenter); }
uint32_t PresentEx(void *presenter, int flags) { return 0; }
uint32_t ResetEx(void *presenter, void *presentParameters, void *fullScreenDisplayMode) { return 0; }
int64_t GetLastPresentDurationQpc(void *presenter) { return 0; }

void *InitOpenCl(void *device) { return NULL; }
int IsOpenClAvailable(void) { return 0; }

void *InitDxvaHd(void) { return NULL; }
int DxvaHdGetLastError(void) { return (int) E_NOTIMPL; }
