/* Stand-in of pluginaux_4.0.0.4.dll. The ipp* memory calls do the real work. The EVNORORender_*
 * and EVNORORenderVCA_* calls are a plain stand-in of the renderer: it keeps what it is given
 * and prints one line per call with the values it got, which is how the overlays are seen here. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* ---- memory ---- */
typedef struct { int width, height; } IppiSize;

void *ippMalloc(int length) { return length > 0 ? malloc((size_t)length) : NULL; }
void ippFree(void *ptr) { free(ptr); }

int ippsSet_8u(uint8_t value, void *dst, int len)
{
    if (!dst || len < 0) return -1;
    memset(dst, value, (size_t)len);
    return 0;
}

/* Copies a plane row by row: width bytes of each of height rows, each side with its own stride. */
int ippiCopyManaged_8u_C1R(const uint8_t *src, int srcStride, uint8_t *dst, int dstStride, IppiSize roi, uint32_t flags)
{
    (void)flags;
    if (!src || !dst) return -1;
    for (int row = 0; row < roi.height; row++)
        memcpy(dst + (size_t)row * dstStride, src + (size_t)row * srcStride, (size_t)roi.width);
    return 0;
}

/* ---- renderer ---- */
typedef struct { float x, y; } PointF;
typedef struct { int x, y; } Point;
typedef struct { int x, y, width, height; } Rectangle;
typedef struct { uint32_t width, height, stride, format; void *buffer; } VPicture;
typedef struct { const char *text; uint32_t color; } VOutText;
typedef struct { int enable; uint32_t types; Point begin, end; Rectangle rectangle, ellipse; } VOutline;
typedef struct { uint32_t flags, enable; Point center; uint32_t radius, mount, present; } FisheyeOption;
typedef struct {
    uint32_t flags;
    VPicture in, out;
    Rectangle roi;
    const char *outText;
    VOutText liveStatus;
    VOutline outline;
    FisheyeOption fisheye;
    void *vcaContext;
} RendererOption;

typedef struct { RendererOption option; char text[256]; } Renderer;

enum { IN_HEADER = 0x1, IN_BUFFER = 0x2, OUT_HEADER = 0x4, OUT_BUFFER = 0x8, OUT_REGION = 0x10,
       OUT_STRING = 0x20, LIVE_STATUS = 0x80, VCA_CONTEXT = 0x200 };

int EVNORORender_Initial(Renderer **context, uint32_t version)
{
    *context = calloc(1, sizeof(Renderer));
    printf("renderer: initial version %08x\n", version);
    fflush(stdout);
    return *context ? 0 : -1;
}

int EVNORORender_Release(Renderer **context)
{
    free(*context);
    *context = NULL;
    printf("renderer: release\n");
    fflush(stdout);
    return 0;
}

int EVNORORender_SetOption(Renderer *r, const RendererOption *o)
{
    if (!r || !o) return -1;
    printf("renderer: option");
    if (o->flags & IN_HEADER) { r->option.in = o->in; printf(" input %ux%u stride %u format %u", o->in.width, o->in.height, o->in.stride, o->in.format); }
    if (o->flags & IN_BUFFER) { r->option.in.buffer = o->in.buffer; printf(" input buffer %s", o->in.buffer ? "set" : "none"); }
    if (o->flags & OUT_HEADER) { r->option.out = o->out; printf(" output %ux%u", o->out.width, o->out.height); }
    if (o->flags & OUT_BUFFER) { r->option.out.buffer = o->out.buffer; printf(" output buffer %s", o->out.buffer ? "set" : "none"); }
    if (o->flags & OUT_REGION) { r->option.roi = o->roi; printf(" region %d,%d %dx%d", o->roi.x, o->roi.y, o->roi.width, o->roi.height); }
    if (o->flags & OUT_STRING) { snprintf(r->text, sizeof r->text, "%s", o->outText ? o->outText : ""); printf(" frame text \"%s\"", r->text); }
    if (o->flags & LIVE_STATUS) printf(" live status \"%s\" color %u", o->liveStatus.text ? o->liveStatus.text : "", o->liveStatus.color);
    if (o->flags & VCA_CONTEXT) { r->option.vcaContext = o->vcaContext; printf(" vca context"); }
    printf("\n");
    fflush(stdout);
    return 0;
}

int EVNORORender_OneFrame(Renderer *r, void *window, int clear)
{
    (void)window;
    if (!r) return -1;
    printf("renderer: %s %ux%u picture to %ux%u, text \"%s\"\n", clear ? "clear" : "frame", r->option.in.width, r->option.in.height,
           r->option.out.width, r->option.out.height, r->text);
    fflush(stdout);
    return 0;
}

/* ---- VCA overlay ---- */
typedef struct { int enable, rule, ruleName, trackingBlock, trackingPosition, objectID, objectDuration, objectSpeed, exclusiveArea, cellMotion; } VCAOption;
typedef struct { const char *name; int triggered; PointF points[3]; const char *direction; } VCALine;
typedef struct { const char *name; int triggered; int count; const PointF *points; } VCAField;
typedef struct { int count; const PointF *points; } VCAPolygon;
typedef struct { int id; float left, top, right, bottom; int loitering; } VCABox;
typedef struct { int id, height; PointF origin, peak, points[8]; int loitering, speed; } VCABox3D;
typedef struct { int count; const int *durations; } VCABox3DAttribute;
typedef struct { float x, y, width, height; } VCAFace;
typedef struct { const char *activeCells; int width, height; } VCACellMotion;
typedef struct { int width, height; } Size;
typedef struct { VCAOption option; Size output; unsigned lines, fields, areas, boxes, boxes3D, faces; } Vca;

static void points(const PointF *p, int n)
{
    for (int i = 0; i < n; i++) printf("%s(%g,%g)", i ? " " : "", p[i].x, p[i].y);
}

static int done(void) { printf("\n"); fflush(stdout); return 0; }

int EVNORORenderVCA_Initial(Vca **context) { *context = calloc(1, sizeof(Vca)); printf("vca: initial"); done(); return *context ? 0 : -1; }
int EVNORORenderVCA_Release(Vca **context) { free(*context); *context = NULL; printf("vca: release"); return done(); }

int EVNORORenderVCA_SetOption(Vca *v, const VCAOption *o)
{
    if (!v) return -1; /* released or never created; so in every call below */
    v->option = *o;
    printf("vca: option enable %d rule %d rule name %d tracking block %d tracking position %d object id %d duration %d speed %d exclusive area %d cell motion %d",
           o->enable, o->rule, o->ruleName, o->trackingBlock, o->trackingPosition, o->objectID, o->objectDuration, o->objectSpeed, o->exclusiveArea, o->cellMotion);
    return done();
}

int EVNORORenderVCA_SetLineDetection(Vca *v, uint32_t count, const VCALine *lines)
{
    if (!v) return -1;
    v->lines = count;
    printf("vca: %u line rules", count);
    for (uint32_t i = 0; i < count; i++) {
        printf("; \"%s\" triggered %d direction \"%s\" ", lines[i].name, lines[i].triggered, lines[i].direction);
        points(lines[i].points, 3);
    }
    return done();
}

int EVNORORenderVCA_SetFieldDetection(Vca *v, uint32_t count, const VCAField *fields)
{
    if (!v) return -1;
    v->fields = count;
    printf("vca: %u field rules", count);
    for (uint32_t i = 0; i < count; i++) {
        printf("; \"%s\" triggered %d ", fields[i].name, fields[i].triggered);
        points(fields[i].points, fields[i].count);
    }
    return done();
}

static int polygons(const char *what, uint32_t count, const VCAPolygon *p)
{
    printf("%s %u", what, count);
    for (uint32_t i = 0; i < count; i++) { printf("; "); points(p[i].points, p[i].count); }
    return done();
}

int EVNORORenderVCA_SetFieldDetectionObjects(Vca *v, uint32_t field, uint32_t count, const VCAPolygon *objects)
{
    if (!v) return -1;
    (void)v;
    printf("vca: field %u", field);
    return polygons(" objects", count, objects);
}

int EVNORORenderVCA_SetExclusiveArea(Vca *v, uint32_t count, const VCAPolygon *areas)
{
    if (!v) return -1;
    v->areas = count;
    return polygons("vca: exclusive areas", count, areas);
}

int EVNORORenderVCA_SetBoundingBox(Vca *v, uint32_t count, const VCABox *boxes)
{
    if (!v) return -1;
    v->boxes = count;
    printf("vca: %u boxes", count);
    for (uint32_t i = 0; i < count; i++)
        printf("; id %d (%g,%g)-(%g,%g) loitering %d", boxes[i].id, boxes[i].left, boxes[i].top, boxes[i].right, boxes[i].bottom, boxes[i].loitering);
    return done();
}

int EVNORORenderVCA_SetBoundingBox3D(Vca *v, uint32_t count, const VCABox3D *boxes)
{
    if (!v) return -1;
    v->boxes3D = count;
    printf("vca: %u 3D boxes", count);
    for (uint32_t i = 0; i < count; i++) {
        printf("; id %d height %d speed %d origin (%g,%g) peak (%g,%g) corners ", boxes[i].id, boxes[i].height, boxes[i].speed,
               boxes[i].origin.x, boxes[i].origin.y, boxes[i].peak.x, boxes[i].peak.y);
        points(boxes[i].points, 8);
    }
    return done();
}

int EVNORORenderVCA_SetBoundingBox3DAttribute(Vca *v, uint32_t index, const VCABox3DAttribute *attribute)
{
    if (!v) return -1;
    (void)v;
    printf("vca: 3D box %u durations", index);
    for (int i = 0; i < attribute->count; i++) printf(" %d", attribute->durations[i]);
    return done();
}

int EVNORORenderVCA_SetFace(Vca *v, uint32_t count, const VCAFace *faces)
{
    if (!v) return -1;
    v->faces = count;
    printf("vca: %u faces", count);
    for (uint32_t i = 0; i < count; i++) printf("; (%g,%g) %gx%g", faces[i].x, faces[i].y, faces[i].width, faces[i].height);
    return done();
}

int EVNORORenderVCA_SetCellMotion(Vca *v, const VCACellMotion *cells)
{
    if (!v) return -1;
    (void)v;
    printf("vca: cell motion \"%s\" layout %dx%d", cells->activeCells ? cells->activeCells : "", cells->width, cells->height);
    return done();
}

int EVNORORenderVCA_SetOutputSize(Vca *v, Size size)
{
    if (!v) return -1;
    v->output = size;
    printf("vca: output size %dx%d", size.width, size.height);
    return done();
}

int EVNORORenderVCA_UpdateBitmap(Vca *v)
{
    if (!v) return -1;
    printf("vca: update bitmap (%u lines, %u fields, %u exclusive areas, %u 3D boxes, %u boxes, %u faces)",
           v->lines, v->fields, v->areas, v->boxes3D, v->boxes, v->faces);
    return done();
}
