/*
 * Stand-in for the Win32 functions that Win32.cs imports and ComServer calls: ole32's class
 * object table (with CoCreateInstance for the COM client stand-in in stubs/comhost), user32's
 * thread message queue and kernel32's thread id. These machines have no
 * Windows; the build compiles this file into libole32.so, libuser32.so and libkernel32.so, which
 * Mono loads for ole32.dll, user32.dll and kernel32.dll. There are no windows, so messages go to
 * threads only.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef int32_t HRESULT;
#define S_OK 0
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define CO_E_OBJNOTREG ((HRESULT)0x800401FB)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define REGCLS_SUSPENDED 4
#define WM_QUIT 0x0012

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

/* The start of IClassFactory's vtable: IUnknown, then CreateInstance. */
typedef struct IClassFactory IClassFactory;
typedef struct {
    HRESULT (*QueryInterface)(IClassFactory *self, const GUID *iid, void **object);
    uint32_t (*AddRef)(IClassFactory *self);
    uint32_t (*Release)(IClassFactory *self);
    HRESULT (*CreateInstance)(IClassFactory *self, void *outer, const GUID *iid, void **object);
} IClassFactoryVtbl;
struct IClassFactory { const IClassFactoryVtbl *vtbl; };

/* The layout of Win32's MSG, as Win32.cs declares it. */
typedef struct {
    void *hwnd;
    uint32_t message;
    uintptr_t wParam;
    intptr_t lParam;
    uint32_t time;
    int32_t x, y;
} MSG;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t message_posted = PTHREAD_COND_INITIALIZER;

/* ole32 */

static struct ClassObject {
    GUID clsid;
    IClassFactory *factory;
    int suspended;
    uint32_t cookie;
    struct ClassObject *next;
} *class_objects;
static uint32_t last_cookie;

HRESULT CoRegisterClassObject(const GUID *clsid, IClassFactory *factory, uint32_t context, uint32_t flags, uint32_t *cookie)
{
    struct ClassObject *entry = calloc(1, sizeof *entry);
    if (!entry) return E_OUTOFMEMORY;

    factory->vtbl->AddRef(factory);
    entry->clsid = *clsid;
    entry->factory = factory;
    entry->suspended = (flags & REGCLS_SUSPENDED) != 0;

    pthread_mutex_lock(&lock);
    entry->cookie = *cookie = ++last_cookie;
    entry->next = class_objects;
    class_objects = entry;
    pthread_mutex_unlock(&lock);
    return S_OK;
}

HRESULT CoResumeClassObjects(void)
{
    pthread_mutex_lock(&lock);
    for (struct ClassObject *entry = class_objects; entry; entry = entry->next) entry->suspended = 0;
    pthread_mutex_unlock(&lock);
    return S_OK;
}

HRESULT CoRevokeClassObject(uint32_t cookie)
{
    struct ClassObject **link, *entry = NULL;

    pthread_mutex_lock(&lock);
    for (link = &class_objects; *link; link = &(*link)->next) {
        if ((*link)->cookie == cookie) {
            entry = *link;
            *link = entry->next;
            break;
        }
    }
    pthread_mutex_unlock(&lock);

    if (!entry) return CO_E_OBJNOTREG;
    entry->factory->vtbl->Release(entry->factory);
    free(entry);
    return S_OK;
}

/* Asks the class factory registered (and resumed) for the CLSID to create the object. */
HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **object)
{
    IClassFactory *factory = NULL;
    HRESULT hr;

    *object = NULL;
    pthread_mutex_lock(&lock);
    for (struct ClassObject *entry = class_objects; entry; entry = entry->next) {
        if (!entry->suspended && memcmp(&entry->clsid, clsid, sizeof *clsid) == 0) {
            factory = entry->factory;
            factory->vtbl->AddRef(factory);
            break;
        }
    }
    pthread_mutex_unlock(&lock);

    if (!factory) return REGDB_E_CLASSNOTREG;
    hr = factory->vtbl->CreateInstance(factory, outer, iid, object);
    factory->vtbl->Release(factory);
    return hr;
}

/* kernel32 */

uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)syscall(SYS_gettid);
}

/* user32 */

static struct PostedMessage {
    uint32_t thread;
    MSG message;
    struct PostedMessage *next;
} *posted_messages;

int PostThreadMessage(uint32_t thread, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
    struct PostedMessage *entry = calloc(1, sizeof *entry), **tail;
    struct timespec now;
    if (!entry) return 0;

    clock_gettime(CLOCK_MONOTONIC, &now);
    entry->thread = thread;
    entry->message.message = message;
    entry->message.wParam = wParam;
    entry->message.lParam = lParam;
    entry->message.time = (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000);

    pthread_mutex_lock(&lock);
    for (tail = &posted_messages; *tail; tail = &(*tail)->next);
    *tail = entry;
    pthread_cond_broadcast(&message_posted);
    pthread_mutex_unlock(&lock);
    return 1;
}

/* Blocks until a message is posted to the calling thread; returns 0 for WM_QUIT. */
int GetMessage(MSG *message, void *hwnd, uint32_t filterMin, uint32_t filterMax)
{
    uint32_t self = GetCurrentThreadId();
    struct PostedMessage **link, *entry = NULL;

    pthread_mutex_lock(&lock);
    while (!entry) {
        for (link = &posted_messages; *link; link = &(*link)->next) {
            if ((*link)->thread == self) {
                entry = *link;
                *link = entry->next;
                break;
            }
        }
        if (!entry) pthread_cond_wait(&message_posted, &lock);
    }
    pthread_mutex_unlock(&lock);

    *message = entry->message;
    free(entry);
    return message->message != WM_QUIT;
}

int TranslateMessage(const MSG *message)
{
    return 0;
}

intptr_t DispatchMessage(const MSG *message)
{
    return 0;
}
