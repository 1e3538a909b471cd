/*
 * Stand-in for the camera's native library UvcCommandsLib.dll. It is not the camera's library and
 * talks to no device: it keeps one camera in memory, so that the program's own code (src/UvcLib.cs)
 * runs on Windows without the camera's library. It exports every entry point that UvcLib.cs
 * declares, with the signature and marshalling that its DllImport gives, and computes each answer
 * from what was set. Build it as README.md says.
 */
#include <windows.h>
#include <oleauto.h>
#include <string.h>

#define EXPORT __declspec(dllexport)

/* UvcLib.VideoProperty runs from Brightness = 0 to Gain = 9. */
#define VIDEO_PROPERTY_COUNT 10

/* UvcLib.ExtendedVideoProperty */
enum { Mirror = 1, Flip = 2, HDR = 3, VideoRecording = 4, HostTime = 5, BrowseMassStorage = 6,
       StatusSystem = 7, DirectISP = 8, FormatSD = 9, FWUpgrade = 10, GetInfo = 11, BlackWhite = 12,
       EXTENDED_PROPERTY_COUNT };

/* UvcLib.SdState, UvcLib.OpsState, UvcLib.FwOps, UvcLib.IspOp and UvcLib.InfoID */
enum { SdMounted = 2 };
enum { OpsIdle = 0, OpsSuccess = 2 };
enum { UpgradeFW = 2 };
enum { IspSet = 1 };
enum { VersionFW = 0, BuildIDFW = 1 };

/* Packet layouts that UvcLib.cs documents. */
#define HOST_TIME_SIZE 12
#define ISP_PAYLOAD_SIZE 8
#define ISP_ID_LENGTH 4
#define STATUS_SIZE 19
#define ISP_SLOTS 64
#define FRAME_INTERVAL_MS 33

struct Camera
{
    double videoValues[VIDEO_PROPERTY_COUNT];
    double videoFlags[VIDEO_PROPERTY_COUNT];
    int toggles[EXTENDED_PROPERTY_COUNT]; /* Mirror, Flip, HDR, BlackWhite and the recording flag */
    int storageOps;
    int sdOpsState;
    int fwOpsState;
    unsigned long long sdTotalBytes;
    unsigned long long sdAvailableBytes;
    BYTE hostTime[HOST_TIME_SIZE];
    char ispIds[ISP_SLOTS][ISP_ID_LENGTH];
    unsigned short ispValues[ISP_SLOTS];
    int ispCount;
    char lastIspId[ISP_ID_LENGTH];
    BYTE lastIspOp;
    int infoId;
    char preferredInstanceId[256];
    int frameWidth;
    int frameHeight;
    int readerActive;
    DWORD lastFrameTick;
    unsigned frameCount;
};

/* A mounted 32 GiB card with 24 GiB free. */
#define START_STATE { .sdTotalBytes = 32ULL << 30, .sdAvailableBytes = 24ULL << 30 }

static const struct Camera StartState = START_STATE;
static struct Camera camera = START_STATE;

static SAFEARRAY *DoubleArray(const double *values, int count)
{
    SAFEARRAY *array = SafeArrayCreateVector(VT_R8, 0, (ULONG)count);
    double *data;
    if (array == NULL || FAILED(SafeArrayAccessData(array, (void **)&data)))
    {
        return array;
    }
    memcpy(data, values, sizeof(double) * (size_t)count);
    SafeArrayUnaccessData(array);
    return array;
}

static SAFEARRAY *StringArray(const wchar_t *const *lines, int count)
{
    SAFEARRAY *array = SafeArrayCreateVector(VT_BSTR, 0, (ULONG)count);
    BSTR *data;
    if (array == NULL || FAILED(SafeArrayAccessData(array, (void **)&data)))
    {
        return array;
    }
    for (int i = 0; i < count; i++)
    {
        data[i] = SysAllocString(lines[i]); /* the array owns them now */
    }
    SafeArrayUnaccessData(array);
    return array;
}

/* One double per byte, as UvcLib reads byte replies. */
static HRESULT AnswerBytes(SAFEARRAY **value, const BYTE *bytes, int count)
{
    double values[STATUS_SIZE]; /* the longest reply */
    for (int i = 0; i < count; i++)
    {
        values[i] = bytes[i];
    }
    *value = DoubleArray(values, count);
    return *value != NULL ? S_OK : E_OUTOFMEMORY;
}

static int FindIspSlot(const char *id)
{
    for (int i = 0; i < camera.ispCount; i++)
    {
        if (memcmp(camera.ispIds[i], id, ISP_ID_LENGTH) == 0)
        {
            return i;
        }
    }
    return -1;
}

EXPORT BOOL WINAPI Initialize(void)
{
    return TRUE;
}

EXPORT void WINAPI Deinitialize(void)
{
    camera = StartState;
}

EXPORT HRESULT WINAPI SetProperty(int propertyId, double value)
{
    if (propertyId < 0 || propertyId >= VIDEO_PROPERTY_COUNT)
    {
        return E_INVALIDARG;
    }
    camera.videoValues[propertyId] = value;
    return S_OK;
}

EXPORT HRESULT WINAPI GetProperty(int propertyId, double *value)
{
    if (propertyId < 0 || propertyId >= VIDEO_PROPERTY_COUNT)
    {
        return E_INVALIDARG;
    }
    *value = camera.videoValues[propertyId];
    return S_OK;
}

EXPORT HRESULT WINAPI SetPropertyWithFlags(int propertyId, double value, int flags)
{
    if (propertyId < 0 || propertyId >= VIDEO_PROPERTY_COUNT)
    {
        return E_INVALIDARG;
    }
    camera.videoValues[propertyId] = value;
    camera.videoFlags[propertyId] = flags;
    return S_OK;
}

/* [value, flag], or NULL for a property it does not know. */
EXPORT SAFEARRAY *WINAPI GetPropertyWithFlags(int propertyId)
{
    if (propertyId < 0 || propertyId >= VIDEO_PROPERTY_COUNT)
    {
        return NULL;
    }
    double values[2] = { camera.videoValues[propertyId], camera.videoFlags[propertyId] };
    return DoubleArray(values, 2);
}

EXPORT HRESULT WINAPI SetPropertyExtended(int propertyId, SAFEARRAY *value)
{
    VARTYPE type;
    LONG lower, upper;
    double *data;
    if (value == NULL || SafeArrayGetDim(value) != 1 || FAILED(SafeArrayGetVartype(value, &type)) ||
        type != VT_R8 || FAILED(SafeArrayGetLBound(value, 1, &lower)) ||
        FAILED(SafeArrayGetUBound(value, 1, &upper)) || upper < lower ||
        FAILED(SafeArrayAccessData(value, (void **)&data)))
    {
        return E_INVALIDARG;
    }
    double first = data[0];
    SafeArrayUnaccessData(value);

    switch (propertyId)
    {
    case Mirror:
    case Flip:
    case HDR:
    case BlackWhite:
    case VideoRecording:
        camera.toggles[propertyId] = first != 0.0;
        return S_OK;
    case BrowseMassStorage:
        camera.storageOps = (int)first;
        camera.sdOpsState = OpsSuccess;
        return S_OK;
    case FormatSD:
        camera.sdOpsState = OpsSuccess;
        return S_OK;
    case FWUpgrade:
        camera.fwOpsState = (int)first == UpgradeFW ? OpsSuccess : OpsIdle;
        return S_OK;
    default:
        return E_INVALIDARG;
    }
}

EXPORT HRESULT WINAPI GetPropertyExtended(int propertyId, SAFEARRAY **value)
{
    BYTE bytes[STATUS_SIZE];
    double single;
    *value = NULL;
    switch (propertyId)
    {
    case Mirror:
    case Flip:
    case HDR:
    case BlackWhite:
        single = camera.toggles[propertyId];
        break;
    case BrowseMassStorage:
        single = camera.storageOps;
        break;
    case FWUpgrade:
        single = camera.fwOpsState;
        break;
    case StatusSystem:
        /* [0] SdState, [1..8] total and [9..16] available size, [17] recording, [18] OpsState */
        bytes[0] = SdMounted;
        memcpy(&bytes[1], &camera.sdTotalBytes, 8);
        memcpy(&bytes[9], &camera.sdAvailableBytes, 8);
        bytes[17] = (BYTE)camera.toggles[VideoRecording];
        bytes[18] = (BYTE)camera.sdOpsState;
        return AnswerBytes(value, bytes, STATUS_SIZE);
    case DirectISP:
    {
        /* [0..3] Id, [4..5] value, [6] op, [7] 0 */
        int slot = FindIspSlot(camera.lastIspId);
        unsigned short ispValue = slot < 0 ? 0 : camera.ispValues[slot];
        memcpy(bytes, camera.lastIspId, ISP_ID_LENGTH);
        memcpy(&bytes[4], &ispValue, sizeof ispValue);
        bytes[6] = camera.lastIspOp;
        bytes[7] = 0;
        return AnswerBytes(value, bytes, ISP_PAYLOAD_SIZE);
    }
    case GetInfo:
    {
        const char *text = camera.infoId == BuildIDFW ? "stand-in\n" : "0.0.0-stand-in\n";
        return AnswerBytes(value, (const BYTE *)text, (int)strlen(text));
    }
    default:
        return E_INVALIDARG;
    }
    *value = DoubleArray(&single, 1);
    return *value != NULL ? S_OK : E_OUTOFMEMORY;
}

EXPORT HRESULT WINAPI SetPropertyExtendedRaw(int property, const BYTE *value, int size)
{
    switch (property)
    {
    case HostTime:
        if (size != HOST_TIME_SIZE)
        {
            return E_INVALIDARG;
        }
        memcpy(camera.hostTime, value, HOST_TIME_SIZE);
        return S_OK;
    case DirectISP:
        if (size < ISP_PAYLOAD_SIZE)
        {
            return E_INVALIDARG;
        }
        memcpy(camera.lastIspId, value, ISP_ID_LENGTH);
        camera.lastIspOp = value[6];
        if (value[6] == IspSet)
        {
            int slot = FindIspSlot(camera.lastIspId);
            if (slot < 0)
            {
                if (camera.ispCount == ISP_SLOTS)
                {
                    return E_OUTOFMEMORY;
                }
                slot = camera.ispCount++;
                memcpy(camera.ispIds[slot], camera.lastIspId, ISP_ID_LENGTH);
            }
            memcpy(&camera.ispValues[slot], &value[4], sizeof(unsigned short));
        }
        return S_OK;
    case GetInfo:
        if (size < 1)
        {
            return E_INVALIDARG;
        }
        camera.infoId = value[0];
        return S_OK;
    default:
        return E_INVALIDARG;
    }
}

EXPORT SAFEARRAY *WINAPI GetSupportedFormats(void)
{
    static const wchar_t *const formats[] = {
        L"MJPG|1920x1080|30",
        L"MJPG|1280x720|30",
        L"H264|1920x1080|30",
        L"H264|1280x720|30",
    };
    return StringArray(formats, sizeof formats / sizeof formats[0]);
}

EXPORT unsigned char __cdecl SetCaptureFormat(int w, int h, int fps, const char *subtype)
{
    (void)fps;
    (void)subtype;
    camera.frameWidth = w;
    camera.frameHeight = h;
    camera.readerActive = 1;
    return 1;
}

/* Paces itself at about 30 frames a second and fills the buffer with a moving BGRA pattern. */
EXPORT int WINAPI ReadDecodedFrame(BYTE *outBuf, int bufSize, int *outWidth, int *outHeight)
{
    int width = camera.frameWidth;
    int height = camera.frameHeight;
    if (!camera.readerActive || width <= 0 || height <= 0 || bufSize < width * height * 4)
    {
        return -1;
    }

    DWORD elapsed = GetTickCount() - camera.lastFrameTick;
    if (elapsed < FRAME_INTERVAL_MS)
    {
        Sleep(FRAME_INTERVAL_MS - elapsed);
    }
    camera.lastFrameTick = GetTickCount();

    unsigned shift = camera.frameCount++;
    BYTE *pixel = outBuf;
    for (int y = 0; y < height; y++)
    {
        for (int x = 0; x < width; x++)
        {
            pixel[0] = (BYTE)(x + shift);
            pixel[1] = (BYTE)(y + shift);
            pixel[2] = (BYTE)(x + y);
            pixel[3] = 255;
            pixel += 4;
        }
    }
    *outWidth = width;
    *outHeight = height;
    return 1;
}

EXPORT void WINAPI ReleaseSourceReader(void)
{
    camera.readerActive = 0;
}

EXPORT BOOL WINAPI ReacquireSourceReader(void)
{
    camera.readerActive = 1;
    return TRUE;
}

/* One line "VID:PID|product|instance id|friendly name". */
EXPORT SAFEARRAY *WINAPI EnumerateUsbDevices(void)
{
    static const wchar_t *const devices[] = {
        L"1BBD:0001|UVC stand-in|USB\\VID_1BBD&PID_0001\\STANDIN0001|UVC stand-in camera",
    };
    return StringArray(devices, 1);
}

EXPORT SAFEARRAY *WINAPI EnumerateUsbDevicesForced(void)
{
    return EnumerateUsbDevices();
}

EXPORT unsigned char __cdecl SetPreferredCameraInstanceId(const char *instanceId)
{
    lstrcpynA(camera.preferredInstanceId, instanceId, sizeof camera.preferredInstanceId);
    return 1;
}
