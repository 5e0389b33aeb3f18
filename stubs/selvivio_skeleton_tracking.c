/*
 * Stand-in for selvivio_skeleton_tracking.dll, the native keypoint network and tracker, which
 * can't be had here. It refuses every activation key (stub_skel_open_handle, for tests and tries
 * alone, hands out the state a successful activation would) and checks that a model file exists
 * without reading it. A person is a 4-connected region of 16 or more bright pixels (channel mean
 * at least 128); its skeleton has 5 keypoints: head, left hand, centre, right hand and feet.
 * Tracking matches skeletons to tracks by the IOU of their visible keypoints' boxes; cloud
 * tracking is unavailable here.
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "selvivio_stub.h"

enum { CM_TRACKING_FULLBODY_EDGE, CM_TRACKING_FULLBODY_CLOUD };
enum { KEYPOINTS = 5, MIN_PIXELS = 16 };

typedef struct { int32_t id, id_confirmed_on_cloud, numKeyPoints; float *keypoints_coord_x, *keypoints_coord_y, *confidences; } CM_SKEL_KeypointsBuffer;
typedef struct { CM_SKEL_KeypointsBuffer *skeletons; int32_t numSkeletons; } CM_SKEL_Buffer;
typedef struct { int modelLoaded; } Tracker;
typedef struct { int hasResult; CM_SKEL_Buffer result; } Request;
typedef struct { float left, top, right, bottom; int id, missed, matched; } Track;
typedef struct {
    int maxFramesIdKeepalive, trackingMethod, forceCloudTrackingEveryXFrames, updates, nextId, numTracks;
    float minBodyPercentageVisible, minKeypointConfidence;
    Track *tracks;
} Context;

int cm_skel_create_handle(Tracker **handle, const char *apiKeyFolder)
{
    char path[4096];
    size_t length = apiKeyFolder ? strlen(apiKeyFolder) : 0;
    *handle = NULL;
    snprintf(path, sizeof path, "%s%sselvivio_skeleton_tracking.cmkey", apiKeyFolder ? apiKeyFolder : "",
             length && (apiKeyFolder[length - 1] == '/' || apiKeyFolder[length - 1] == '\\') ? "" : "/");
    /* No key can be validated here, so every key is refused. */
    return is_file(path) ? CM_INVALID_ACTIVATION_KEY : CM_FILE_DOES_NOT_EXIST;
}

/* For tests and tries alone: the state that a successful activation would hand out. */
int stub_skel_open_handle(Tracker **handle)
{
    *handle = calloc(1, sizeof(Tracker));
    return CM_SUCCESS;
}

int cm_skel_destroy_handle(Tracker **handle)
{
    free(*handle);
    *handle = NULL;
    return CM_SUCCESS;
}

int cm_skel_load_model(Tracker *handle, int device, const char *pathToDNNModel)
{
    int code = check_model(device, pathToDNNModel);
    handle->modelLoaded |= code == CM_SUCCESS;
    return code;
}

static void add_skeleton(CM_SKEL_Buffer *buffer, const float *x, const float *y, float confidence)
{
    buffer->skeletons = realloc(buffer->skeletons, sizeof(CM_SKEL_KeypointsBuffer) * (buffer->numSkeletons + 1));
    CM_SKEL_KeypointsBuffer *skeleton = &buffer->skeletons[buffer->numSkeletons++];
    skeleton->id = -1;
    skeleton->id_confirmed_on_cloud = 0;
    skeleton->numKeyPoints = KEYPOINTS;
    skeleton->keypoints_coord_x = malloc(sizeof(float) * KEYPOINTS);
    skeleton->keypoints_coord_y = malloc(sizeof(float) * KEYPOINTS);
    skeleton->confidences = malloc(sizeof(float) * KEYPOINTS);
    memcpy(skeleton->keypoints_coord_x, x, sizeof(float) * KEYPOINTS);
    memcpy(skeleton->keypoints_coord_y, y, sizeof(float) * KEYPOINTS);
    for (int k = 0; k < KEYPOINTS; k++)
        skeleton->confidences[k] = confidence;
}

/* One skeleton per bright 4-connected region, in the order the regions' first pixels are met. */
int cm_skel_estimate_keypoints(Tracker *handle, CM_Image image, int32_t nNetworkHeight, CM_SKEL_Buffer *buffer)
{
    int width = image.nWidth, height = image.nHeight, channels = image.nChannels;
    memset(buffer, 0, sizeof *buffer);
    if (!handle->modelLoaded)
        return CM_ERROR;
    if (nNetworkHeight < 1 || !is_valid_image(image))
        return CM_INVALID_ARGUMENT;
    float *brightness = malloc(sizeof(float) * width * height);
    int *stack = malloc(sizeof(int) * width * height);
    char *seen = calloc(width * height, 1);
    for (int i = 0; i < width * height; i++) {
        int sum = 0;
        for (int c = 0; c < channels; c++)
            sum += image.data[i * channels + c];
        brightness[i] = (float)sum / channels;
    }
    for (int start = 0; start < width * height; start++) {
        if (seen[start] || brightness[start] < 128)
            continue;
        /* The head is the first pixel met (topmost, then leftmost); the hands and feet are pixel
           indices, found as the region is filled; the centre comes from the sums. */
        int head = start, left = start, right = start, feet = start, count = 0, top = 0;
        double sumX = 0, sumY = 0, sumBrightness = 0;
        seen[start] = 1;
        stack[top++] = start;
        while (top) {
            int i = stack[--top], x = i % width, y = i / width;
            int neighbours[4] = { x > 0 ? i - 1 : -1, x < width - 1 ? i + 1 : -1, y > 0 ? i - width : -1, y < height - 1 ? i + width : -1 };
            count++;
            sumX += x;
            sumY += y;
            sumBrightness += brightness[i];
            if (x < left % width || (x == left % width && y < left / width))
                left = i;
            if (x > right % width || (x == right % width && y < right / width))
                right = i;
            if (y > feet / width || (y == feet / width && x < feet % width))
                feet = i;
            for (int n = 0; n < 4; n++)
                if (neighbours[n] >= 0 && !seen[neighbours[n]] && brightness[neighbours[n]] >= 128) {
                    seen[neighbours[n]] = 1;
                    stack[top++] = neighbours[n];
                }
        }
        if (count >= MIN_PIXELS) {
            float x[KEYPOINTS] = { head % width, left % width, sumX / count, right % width, feet % width };
            float y[KEYPOINTS] = { head / width, left / width, sumY / count, right / width, feet / width };
            add_skeleton(buffer, x, y, sumBrightness / count / 255);
        }
    }
    free(brightness);
    free(stack);
    free(seen);
    return CM_SUCCESS;
}

int cm_skel_release_buffer(CM_SKEL_Buffer *skeletonBuffer)
{
    for (int i = 0; i < skeletonBuffer->numSkeletons; i++) {
        free(skeletonBuffer->skeletons[i].keypoints_coord_x);
        free(skeletonBuffer->skeletons[i].keypoints_coord_y);
        free(skeletonBuffer->skeletons[i].confidences);
    }
    free(skeletonBuffer->skeletons);
    memset(skeletonBuffer, 0, sizeof *skeletonBuffer);
    return CM_SUCCESS;
}

int cm_skel_create_async_request_handle(Tracker *handle, Request **asyncRequestHandle)
{
    *asyncRequestHandle = calloc(1, sizeof(Request));
    return CM_SUCCESS;
}

int cm_skel_estimate_keypoints_start_async(Tracker *handle, Request *asyncRequestHandle, CM_Image inputImage, int32_t nNetworkHeight)
{
    cm_skel_release_buffer(&asyncRequestHandle->result);
    int code = cm_skel_estimate_keypoints(handle, inputImage, nNetworkHeight, &asyncRequestHandle->result);
    asyncRequestHandle->hasResult = code == CM_SUCCESS;
    return code;
}

/* Hands over the request's keypoints; with none held it times out at once. */
int cm_skel_wait_for_keypoints(Tracker *handle, Request *asyncRequestHandle, CM_SKEL_Buffer *skeletons, int32_t timeout)
{
    memset(skeletons, 0, sizeof *skeletons);
    if (!asyncRequestHandle->hasResult)
        return CM_TIMEOUT;
    *skeletons = asyncRequestHandle->result;
    memset(&asyncRequestHandle->result, 0, sizeof(CM_SKEL_Buffer));
    asyncRequestHandle->hasResult = 0;
    return CM_SUCCESS;
}

int cm_skel_destroy_async_request_handle(Request **asyncRequestHandle)
{
    cm_skel_release_buffer(&(*asyncRequestHandle)->result);
    free(*asyncRequestHandle);
    *asyncRequestHandle = NULL;
    return CM_SUCCESS;
}

int cm_skel_create_tracking_context_options(Context **trackingContextHandle, int trackingMetric, int32_t maxFramesIdKeepalive,
    int trackingMethod, const char *apiKey, float minBodyPercentageVisible, float minKeypointConfidence,
    int32_t numTeachInPerPerson, int32_t forceCloudTrackingEveryXFrames)
{
    /* CM_IOU is the only metric; apiKey and numTeachInPerPerson serve only the cloud. */
    Context *context = calloc(1, sizeof(Context));
    context->maxFramesIdKeepalive = maxFramesIdKeepalive;
    context->trackingMethod = trackingMethod;
    context->minBodyPercentageVisible = minBodyPercentageVisible;
    context->minKeypointConfidence = minKeypointConfidence;
    context->forceCloudTrackingEveryXFrames = forceCloudTrackingEveryXFrames;
    context->nextId = 1;
    *trackingContextHandle = context;
    return CM_SUCCESS;
}

/* The same values as the C# TrackingOptions' defaults. */
int cm_skel_create_tracking_context(Context **trackingContextHandle)
{
    return cm_skel_create_tracking_context_options(trackingContextHandle, 0, 5, CM_TRACKING_FULLBODY_EDGE, "", 0.7f, 0.85f, 6, 0);
}

int cm_skel_release_tracking_context(Context **trackingContextHandle)
{
    free((*trackingContextHandle)->tracks);
    free(*trackingContextHandle);
    *trackingContextHandle = NULL;
    return CM_SUCCESS;
}

/* Intersection over union of two boxes of whole pixels. */
static float iou(const Track *a, const Track *b)
{
    float width = fminf(a->right, b->right) - fmaxf(a->left, b->left) + 1;
    float height = fminf(a->bottom, b->bottom) - fmaxf(a->top, b->top) + 1;
    float intersection = width > 0 && height > 0 ? width * height : 0;
    float areaA = (a->right - a->left + 1) * (a->bottom - a->top + 1);
    float areaB = (b->right - b->left + 1) * (b->bottom - b->top + 1);
    return intersection / (areaA + areaB - intersection);
}

int cm_skel_update_tracking(Tracker *handle, CM_Image inputImage, Context *context, CM_SKEL_Buffer *skeletonKeypoints, uint8_t forceCloudTrack)
{
    context->updates++;
    if (context->trackingMethod == CM_TRACKING_FULLBODY_CLOUD || forceCloudTrack
        || (context->forceCloudTrackingEveryXFrames > 0 && context->updates % context->forceCloudTrackingEveryXFrames == 0))
        return CM_CLOUD_TRACKING_UNAVAILABLE;
    for (int t = 0; t < context->numTracks; t++)
        context->tracks[t].matched = 0;
    for (int s = 0; s < skeletonKeypoints->numSkeletons; s++) {
        CM_SKEL_KeypointsBuffer *skeleton = &skeletonKeypoints->skeletons[s];
        Track box = { INFINITY, INFINITY, -INFINITY, -INFINITY, 0, 0, 1 };
        int visible = 0;
        for (int k = 0; k < skeleton->numKeyPoints; k++)
            if (skeleton->confidences[k] >= context->minKeypointConfidence) {
                visible++;
                box.left = fminf(box.left, skeleton->keypoints_coord_x[k]);
                box.right = fmaxf(box.right, skeleton->keypoints_coord_x[k]);
                box.top = fminf(box.top, skeleton->keypoints_coord_y[k]);
                box.bottom = fmaxf(box.bottom, skeleton->keypoints_coord_y[k]);
            }
        if (!visible || visible < context->minBodyPercentageVisible * skeleton->numKeyPoints)
            continue;
        Track *best = NULL;
        float bestIou = 0.3f;
        for (int t = 0; t < context->numTracks; t++) {
            float overlap = context->tracks[t].matched ? 0 : iou(&context->tracks[t], &box);
            if (overlap >= bestIou) {
                best = &context->tracks[t];
                bestIou = overlap;
            }
        }
        if (best)
            box.id = best->id;
        else {
            context->tracks = realloc(context->tracks, sizeof(Track) * (context->numTracks + 1));
            best = &context->tracks[context->numTracks++];
            box.id = context->nextId++;
        }
        *best = box;
        skeleton->id = box.id;
    }
    /* Tracks missed for more than maxFramesIdKeepalive updates are dropped. */
    int kept = 0;
    for (int t = 0; t < context->numTracks; t++)
        if (context->tracks[t].matched || ++context->tracks[t].missed <= context->maxFramesIdKeepalive)
            context->tracks[kept++] = context->tracks[t];
    context->numTracks = kept;
    return CM_SUCCESS;
}
