/*
 * Shared by the stand-ins of the two native libraries (selvivio_engine.c and
 * selvivio_skeleton_tracking.c): the return codes and image layout that the C# code marshals,
 * and the checks both make.
 */
#include <stdint.h>
#include <sys/stat.h>

enum { CM_SUCCESS, CM_ERROR, CM_FILE_DOES_NOT_EXIST, CM_INVALID_ARGUMENT, CM_INVALID_ACTIVATION_KEY,
       CM_TIMEOUT, CM_ACTIVATION_FAILED, CM_CLOUD_TRACKING_UNAVAILABLE, CM_NOT_IMPLEMENTED };
enum { CM_CPU, CM_GPU, CM_MYRIAD };

typedef struct { unsigned char *data; int32_t dataType, nWidth, nHeight, nChannels, nStride, imageLayout; } CM_Image;

static int is_file(const char *path)
{
    struct stat st;
    return path && stat(path, &st) == 0 && S_ISREG(st.st_mode);
}

/* The model file must exist; it is not read. Only the CPU is served here. */
static int check_model(int device, const char *pathToDNNModel)
{
    if (!is_file(pathToDNNModel))
        return CM_FILE_DOES_NOT_EXIST;
    return device == CM_CPU ? CM_SUCCESS : CM_INVALID_ARGUMENT;
}

/* Tightly packed 8-bit rows of one or three channels, as ImageDataWrapper makes them. */
static int is_valid_image(CM_Image image)
{
    return image.data && image.nWidth >= 1 && image.nHeight >= 1 && (image.nChannels == 1 || image.nChannels == 3);
}
