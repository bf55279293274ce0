/* Stand-in for the printer maker's native JsUsbDll.dll (the XP-58 USB driver), which is a device
   and can't be had here. The file named by the environment variable USB_PRINTER plays the printer:
   every byte sent to it is appended there. Only the three functions the program calls are here. */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

/* Returns -1 when no printer is plugged in: USB_PRINTER unset or its file can't be opened. */
intptr_t OpenUsb(void)
{
    const char *path = getenv("USB_PRINTER");
    return path == NULL ? -1 : open(path, O_WRONLY | O_APPEND | O_CREAT, 0644);
}

int WriteUsb(intptr_t hUsb, const unsigned char *sendBuffer, int bufferSize, int *sendCount)
{
    *sendCount = (int)write((int)hUsb, sendBuffer, bufferSize);
    return *sendCount == bufferSize;
}

int CloseUsb(intptr_t hUsb)
{
    return close((int)hUsb);
}
