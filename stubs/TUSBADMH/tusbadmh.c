/* Stand-in for the TUSB-0216ADMH A/D board and its driver TUSBADMH.dll, for running and testing
 * FFT16 on a machine without the board. It is not the maker's driver: it exports only the entry
 * points that ADMH reaches through ADMHDriver, with their signatures and error codes, and one
 * board at id 0 whose two channels sample a sine each (Tusbadmh_Stub_Signal sets it).
 * Linux:   gcc -shared -fPIC -O2 -o TUSBADMH.dll.so tusbadmh.c -lm -lpthread
 * Windows: cl /LD /O2 tusbadmh.c /Fe:TUSBADMH.dll */
#include <math.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#include <windows.h>
#define API __declspec(dllexport)
#define CALL __stdcall
static SRWLOCK lock = SRWLOCK_INIT;
#define LOCK() AcquireSRWLockExclusive(&lock)
#define UNLOCK() ReleaseSRWLockExclusive(&lock)
#else
#include <pthread.h>
#define API __attribute__((visibility("default")))
#define CALL
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
#define LOCK() pthread_mutex_lock(&lock)
#define UNLOCK() pthread_mutex_unlock(&lock)
#endif

#define PI 3.14159265358979323846

/* The internal clocks in the order of ClockSource; External (5) has no clock on the stand-in. */
static const double clocks[] = { 200.0e6, 20.48e6, 16.384e6, 12.80e6, 1.920e6 };

static int opened, armed, cycleLength, onlyCh1;
static unsigned char clockSource, inputType[2];
static short ratio;
static double hertz[2] = { 1.0e6, 3.0e6 }, volts[2] = { 0.5, 0.25 };
static int *waiting[2], count[2];

static short check(short id)
{
    return id != 0 ? 6 : opened ? 0 : 7;
}

static void drop(void)
{
    count[0] = count[1] = 0;
}

API short CALL Tusbadmh_Device_Open(short id)
{
    if (id != 0) return 6;
    if (opened) return 3;
    opened = 1;
    return 0;
}

API void CALL Tusbadmh_Device_Close(short id)
{
    if (check(id)) return;
    LOCK();
    opened = armed = 0;
    drop();
    UNLOCK();
}

API short CALL Tusbadmh_TransLimit(short id, int limit)
{
    return check(id);
}

API short CALL Tusbadmh_Clock_Select(short id, unsigned char clkSel, short div, short ave)
{
    if (check(id)) return check(id);
    clockSource = clkSel;
    ratio = div;
    return 0;
}

API short CALL Tusbadmh_InputType(short id, unsigned char type1, unsigned char type2)
{
    if (check(id)) return check(id);
    inputType[0] = type1;
    inputType[1] = type2;
    return 0;
}

API short CALL Tusbadmh_ThLevel_Set(short id, int thLevel, int nLevel)
{
    return check(id);
}

API short CALL Tusbadmh_Adc_Start(short id, int cycLen, int preLen, unsigned char trgSel, unsigned char mode, unsigned char ch1Only)
{
    if (check(id)) return check(id);
    LOCK();
    cycleLength = cycLen;
    onlyCh1 = ch1Only;
    armed = 1;
    UNLOCK();
    return 0;
}

API short CALL Tusbadmh_Adc_Stop(short id)
{
    if (check(id)) return check(id);
    LOCK();
    armed = 0;
    drop();
    UNLOCK();
    return 0;
}

/* Takes the armed capture: cycleLength samples of each fetched channel, coded as ADMH.CodeToVoltage reads them. */
API short CALL Tusbadmh_Trigger(short id)
{
    int ch, i;
    if (check(id)) return check(id);
    LOCK();
    for (ch = 0; armed && clockSource < 5 && ch < (onlyCh1 ? 1 : 2); ch++)
    {
        double rate = clocks[clockSource] / (ratio + 1);
        waiting[ch] = realloc(waiting[ch], (count[ch] + cycleLength) * sizeof(int));
        for (i = 0; i < cycleLength; i++)
        {
            double v = volts[ch] * sin(2 * PI * hertz[ch] * i / rate);
            double code = floor((inputType[ch] ? v * 32768 / 2 : 32768 + v * 32768) + 0.5);
            waiting[ch][count[ch]++] = code < 0 ? 0 : code > 65535 ? 65535 : (int)code;
        }
    }
    armed = 0;
    UNLOCK();
    return 0;
}

API short CALL Tusbadmh_Data_Get(short id, unsigned char ch, int *data, int *leng)
{
    int n;
    if (check(id)) return check(id);
    LOCK();
    n = *leng < count[ch] ? *leng : count[ch];
    memcpy(data, waiting[ch], n * sizeof(int));
    memmove(waiting[ch], waiting[ch] + n, (count[ch] - n) * sizeof(int));
    count[ch] -= n;
    *leng = n;
    UNLOCK();
    return 0;
}

/* Not in the maker's driver: sets the sine that channel ch (0: CH1, 1: CH2) samples. */
API void CALL Tusbadmh_Stub_Signal(int ch, double hz, double amplitude)
{
    LOCK();
    hertz[ch] = hz;
    volts[ch] = amplitude;
    UNLOCK();
}
