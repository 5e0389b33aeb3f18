/*
 * Stand-in for selvivio_engine.dll, the native inference engine, which can't be had here.
 * It refuses every activation key (stub_open_handle, for tests and tries alone, hands out the
 * state a successful activation would), checks that a model file exists without reading it,
 * and runs an identity network: each inference gives the image's bytes as floats in three
 * memory orders, "hwc", "cwh" and "chw". It logs one line per call once logging is set up.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "selvivio_stub.h"

enum { CM_INTEL_PLUGIN, CM_UNIMPLEMENTED_PLUGIN };
enum { CM_LL_DEBUG = 1, CM_LL_INFO, CM_LL_WARNING, CM_LL_ERROR, CM_LL_FATAL };
enum { CM_HWC, CM_CWH, CM_CHW };

typedef struct { float *fpBuffer; int32_t nBufferSize, nWidth, nHeight, nChannels, bufferLayout; char *cLayerName; } CM_Buffer;
typedef struct { CM_Buffer *buffers; int32_t nNumberOfOutputBuffers; } CM_OutputBuffer;
typedef struct { int modelLoaded; } Engine;
typedef struct { int hasResult; CM_OutputBuffer result; } Request;

static FILE *logFile;
static int logLevel, logToConsole;

/* Writes "<level> <function> <return code>" when logging is on and the level is high enough. */
static int logged(const char *function, int code)
{
    int level = code == CM_SUCCESS ? CM_LL_INFO : CM_LL_ERROR;
    if (logFile && level >= logLevel) {
        const char *name = level == CM_LL_INFO ? "INFO" : "ERROR";
        fprintf(logFile, "%s %s %d\n", name, function, code);
        fflush(logFile);
        if (logToConsole)
            printf("%s %s %d\n", name, function, code);
    }
    return code;
}

int cm_initialise_logging(int level, int32_t writeToConsole, const char *folder)
{
    char path[4096];
    struct stat st;
    time_t now = time(NULL);
    size_t length;
    if (level < CM_LL_DEBUG || level > CM_LL_FATAL)
        return logged(__func__, CM_INVALID_ARGUMENT);
    if (!folder || !*folder) {
        folder = "logs/";
        mkdir("logs", 0755);
    }
    if (stat(folder, &st) != 0 || !S_ISDIR(st.st_mode))
        return logged(__func__, CM_FILE_DOES_NOT_EXIST);
    length = strlen(folder);
    snprintf(path, sizeof path, "%s%s", folder, folder[length - 1] == '/' || folder[length - 1] == '\\' ? "" : "/");
    strftime(path + strlen(path), sizeof path - strlen(path), "selvivio_native_%Y%m%d_%H%M%S.log", localtime(&now));
    FILE *file = fopen(path, "a");
    if (!file)
        return logged(__func__, CM_ERROR);
    if (logFile)
        fclose(logFile);
    logFile = file;
    logLevel = level;
    logToConsole = writeToConsole;
    return logged(__func__, CM_SUCCESS);
}

int cm_create_handle(Engine **handle, int plugin, const char *licenseKeyFile, const char *activationKeyFile)
{
    *handle = NULL;
    if (!is_file(licenseKeyFile) || !is_file(activationKeyFile))
        return logged(__func__, CM_FILE_DOES_NOT_EXIST);
    if (plugin == CM_UNIMPLEMENTED_PLUGIN)
        return logged(__func__, CM_NOT_IMPLEMENTED);
    /* No key can be validated here, so every key is refused. */
    return logged(__func__, CM_INVALID_ACTIVATION_KEY);
}

/* For tests and tries alone: the engine state that a successful activation would hand out. */
int stub_open_handle(Engine **handle)
{
    *handle = calloc(1, sizeof(Engine));
    return CM_SUCCESS;
}

int cm_destroy_handle(Engine **handle)
{
    free(*handle);
    *handle = NULL;
    return logged(__func__, CM_SUCCESS);
}

int cm_load_model(Engine *handle, int device, const char *pathToDNNModel)
{
    int code = check_model(device, pathToDNNModel);
    handle->modelLoaded |= code == CM_SUCCESS;
    return logged(__func__, code);
}

/* The identity network: the image's bytes as floats, in each of the three memory orders. */
static int infer(Engine *handle, CM_Image image, CM_OutputBuffer *output)
{
    static char *names[] = { "hwc", "cwh", "chw" };
    int width = image.nWidth, height = image.nHeight, channels = image.nChannels;
    memset(output, 0, sizeof *output);
    if (!handle->modelLoaded)
        return CM_ERROR;
    if (!is_valid_image(image))
        return CM_INVALID_ARGUMENT;
    output->buffers = calloc(3, sizeof(CM_Buffer));
    output->nNumberOfOutputBuffers = 3;
    for (int layout = CM_HWC; layout <= CM_CHW; layout++) {
        CM_Buffer *buffer = &output->buffers[layout];
        buffer->nBufferSize = sizeof(float) * width * height * channels;
        buffer->fpBuffer = malloc(buffer->nBufferSize);
        buffer->nWidth = width;
        buffer->nHeight = height;
        buffer->nChannels = channels;
        buffer->bufferLayout = layout;
        buffer->cLayerName = names[layout];
        for (int h = 0; h < height; h++)
            for (int w = 0; w < width; w++)
                for (int c = 0; c < channels; c++) {
                    int at = layout == CM_HWC ? (h * width + w) * channels + c
                           : layout == CM_CWH ? (c * width + w) * height + h
                           : (c * height + h) * width + w;
                    buffer->fpBuffer[at] = image.data[(h * width + w) * channels + c];
                }
    }
    return CM_SUCCESS;
}

int cm_infer_and_get_result_sync(Engine *handle, CM_Image inputImage, CM_OutputBuffer *outputDataBuffer)
{
    return logged(__func__, infer(handle, inputImage, outputDataBuffer));
}

static void release(CM_OutputBuffer *outputBuffer)
{
    for (int i = 0; i < outputBuffer->nNumberOfOutputBuffers; i++)
        free(outputBuffer->buffers[i].fpBuffer);
    free(outputBuffer->buffers);
    memset(outputBuffer, 0, sizeof *outputBuffer);
}

int cm_release_output_buffer(CM_OutputBuffer *outputBuffer)
{
    release(outputBuffer);
    return logged(__func__, CM_SUCCESS);
}

int cm_create_async_inference_handle(Engine *handle, Request **asyncRequestHandle)
{
    *asyncRequestHandle = calloc(1, sizeof(Request));
    return logged(__func__, CM_SUCCESS);
}

int cm_request_inference(Engine *handle, Request *asyncRequestHandle, CM_Image inputImage)
{
    release(&asyncRequestHandle->result);
    int code = infer(handle, inputImage, &asyncRequestHandle->result);
    asyncRequestHandle->hasResult = code == CM_SUCCESS;
    return logged(__func__, code);
}

/* Hands over the request's result; with none held it times out at once. */
int cm_wait_for_result(Engine *handle, Request *asyncRequestHandle, CM_OutputBuffer *outputBuffer, int32_t timeout)
{
    memset(outputBuffer, 0, sizeof *outputBuffer);
    if (!asyncRequestHandle->hasResult)
        return logged(__func__, CM_TIMEOUT);
    *outputBuffer = asyncRequestHandle->result;
    memset(&asyncRequestHandle->result, 0, sizeof(CM_OutputBuffer));
    asyncRequestHandle->hasResult = 0;
    return logged(__func__, CM_SUCCESS);
}

int cm_destroy_async_inference_handle(Request **asyncRequestHandle)
{
    release(&(*asyncRequestHandle)->result);
    free(*asyncRequestHandle);
    *asyncRequestHandle = NULL;
    return logged(__func__, CM_SUCCESS);
}
