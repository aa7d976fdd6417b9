/* Stands in for the Nodle USB-DMX driver (usbdmx) and the U1, U2 and R4S interfaces behind it,
 * which are not to be had here. It exports the calls that NodleWrapper imports.
 * The connected interfaces come from USBDMX_DEVICES: comma-separated SERIAL:TYPE:VERSION,
 * for example 0000000000000001:1:106 (TYPE the EInterfaceType number, VERSION in hex).
 * A worker thread plays the open links every 20 ms, with a cable from DMX Out back to DMX In. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef void (*heartbeat_cb)(void);
typedef void (*block_cb)(unsigned char block);

typedef struct
{
  char serial[16];
  int type, version, linked;
  unsigned char mode;
  unsigned short times[6];  /* break, mark, interbyte, interframe, cruise, transmit */
  unsigned short stored[4];
  unsigned char *out, *in, frame[512], input[512];
  heartbeat_cb heartbeat;
} device;

static device devices[32];
static int count;
static block_cb on_block;
static pthread_mutex_t lock;

static device *find(const char *serial)
{
  for (int i = 0; i < count; i++)
  {
    if (memcmp(devices[i].serial, serial, 16) == 0)
    {
      return &devices[i];
    }
  }
  return NULL;
}

static device *locked(const char *serial)
{
  pthread_mutex_lock(&lock);
  return find(serial);
}

static int unlocked(device *d)
{
  pthread_mutex_unlock(&lock);
  return d != NULL;
}

static void *work(void *unused)
{
  for (unsigned tick = 1;; tick++)
  {
    usleep(20000);
    pthread_mutex_lock(&lock);
    for (int i = 0; i < count; i++)
    {
      device *d = &devices[i];
      if (!d->linked)
      {
        continue;
      }
      if (d->mode & 2)
      {
        memcpy(d->input, d->out ? d->out : d->frame, 512);
      }
      for (int block = 0; (d->mode & 4) && d->in && block < 16; block++)
      {
        if (memcmp(d->in + block * 32, d->input + block * 32, 32) != 0)
        {
          memcpy(d->in + block * 32, d->input + block * 32, 32);
          if (on_block)
          {
            on_block(block);
          }
        }
      }
      if (d->heartbeat && tick % 12 == 0)
      {
        d->heartbeat();
      }
    }
    pthread_mutex_unlock(&lock);
  }
  return NULL;
}

__attribute__((constructor)) static void start(void)
{
  pthread_mutexattr_t attr;
  pthread_mutexattr_init(&attr);
  pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);  /* callbacks may call the driver */
  pthread_mutex_init(&lock, &attr);

  const char *list = getenv("USBDMX_DEVICES");
  for (int used = 0; list && count < 32; count++)
  {
    device *d = &devices[count];
    if (sscanf(list, "%16c:%d:%x%n", d->serial, &d->type, &d->version, &used) != 3)
    {
      break;
    }
    unsigned short defaults[6] = { 88, 8, 0, 10, 20, 23 };
    memcpy(d->times, defaults, sizeof defaults);
    memcpy(d->stored, defaults, sizeof d->stored);
    list = list[used] == ',' ? list + used + 1 : NULL;
  }

  pthread_t worker;
  pthread_create(&worker, NULL, work, NULL);
  pthread_detach(worker);
}

int GetAllConnectedInterfaces(char *serials)
{
  memset(serials, '0', 32 * 16);
  for (int i = 0; i < count; i++)
  {
    memcpy(serials + i * 16, devices[i].serial, 16);
  }
  return 1;
}

int GetInterfaceType(const char *serial)
{
  device *d = find(serial);
  return d ? d->type : 0;
}

int GetDeviceVersion(const char *serial)
{
  device *d = find(serial);
  return d ? d->version : 0;
}

int OpenLink(const char *serial, unsigned char *out, unsigned char *in)
{
  device *d = locked(serial);
  if (d)
  {
    d->linked = 1;
    d->out = out;
    d->in = in;
    memcpy(d->times, d->stored, sizeof d->stored);
  }
  return unlocked(d);
}

int CloseLink(const char *serial)
{
  device *d = locked(serial);
  if (d)
  {
    d->linked = 0;
    d->out = d->in = NULL;
  }
  return unlocked(d);
}

int SetInterfaceMode(const char *serial, unsigned char mode)
{
  device *d = locked(serial);
  if (d)
  {
    d->mode = mode;
  }
  return unlocked(d);
}

int GetInterfaceConfig(const char *serial, unsigned char *mode, unsigned short *breakTime, unsigned short *markTime,
                       unsigned short *interByteTime, unsigned short *interFrameTime, unsigned short *cruiseTime, unsigned short *transmitTime)
{
  unsigned short *times[6] = { breakTime, markTime, interByteTime, interFrameTime, cruiseTime, transmitTime };
  device *d = locked(serial);
  int linked = d && d->linked;
  *mode = linked ? d->mode : 0;
  for (int i = 0; i < 6; i++)
  {
    *times[i] = linked ? d->times[i] : 0;
  }
  return unlocked(d) && linked;
}

int SetInterfaceAdvTxConfig(const char *serial, unsigned char mask, unsigned short breakTime, unsigned short markTime,
                            unsigned short interByteTime, unsigned short interFrameTime, unsigned short channelCount, unsigned short startByte)
{
  device *d = locked(serial);
  if (d)
  {
    unsigned short times[4] = { breakTime, markTime, interByteTime, interFrameTime };
    memcpy(d->times, times, sizeof times);
  }
  return unlocked(d);
}

int StoreInterfaceAdvTxConfig(const char *serial)
{
  device *d = locked(serial);
  if (d)
  {
    memcpy(d->stored, d->times, sizeof d->stored);
  }
  return unlocked(d);
}

int SendDmxUniverse(const char *serial, const unsigned char *universe)
{
  device *d = locked(serial);
  if (d)
  {
    memcpy(d->frame, universe, 512);
  }
  return unlocked(d);
}

int RegisterHeartbeatNotification(const char *serial, heartbeat_cb heartbeat)
{
  device *d = locked(serial);
  if (d)
  {
    d->heartbeat = heartbeat;
  }
  return unlocked(d);
}

int UnregisterHeartbeatNotification(const char *serial)
{
  return RegisterHeartbeatNotification(serial, NULL);
}

int RegisterInputChangeBlockNotification(block_cb block)
{
  pthread_mutex_lock(&lock);
  on_block = block;
  pthread_mutex_unlock(&lock);
  return 1;
}
