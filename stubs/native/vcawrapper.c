/* Plain stand-in of libvcawrapper.dll, the camera calibration library: it keeps the project JSON
 * it is given and projects with a simple model, in which a point (x, y) on the ground stays
 * (x, y) in the picture and a height z lifts it by z. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int x, y, z; } Point3I;
typedef struct { float x, y; } PointF;
typedef struct { PointF points[8]; } BoundingBox;
typedef struct { char *project; } Context;

int LibvcaWrapper_Initial(Context **context, uint32_t version)
{
    (void)version;
    *context = calloc(1, sizeof(Context));
    return *context ? 0 : -1;
}

int LibvcaWrapper_Release(Context **context)
{
    if (*context) {
        free((*context)->project);
        free(*context);
        *context = NULL;
    }
    return 0;
}

int LibvcaWrapper_SetCameraProject(Context *context, const char *project)
{
    if (!context || !project || !*project)
        return -1;
    free(context->project);
    context->project = strdup(project);
    return 0;
}

static PointF project_point(int x, int y, int z)
{
    PointF p = { (float)x, (float)(y - z) };
    return p;
}

int LibvcaWrapper_GetProjected2DPoint(Context *context, const Point3I *point, PointF *result)
{
    if (!context || !context->project)
        return -1;
    *result = project_point(point->x, point->y, point->z);
    return 0;
}

/* Corners 0-3 are the base, counter-clockwise from the left front; 4-7 lie above them. */
int LibvcaWrapper_GetProjectedBoundingBox(Context *context, const Point3I *point, int objectHeight,
                                          int boxWidth, int boxHeight, BoundingBox *box)
{
    static const int dx[4] = { -1, 1, 1, -1 }, dy[4] = { 1, 1, -1, -1 };
    if (!context || !context->project)
        return -1;
    for (int i = 0; i < 8; i++)
        box->points[i] = project_point(point->x + dx[i % 4] * boxWidth / 2, point->y + dy[i % 4] * boxHeight / 2,
                                       point->z + (i < 4 ? 0 : objectHeight));
    return 0;
}
