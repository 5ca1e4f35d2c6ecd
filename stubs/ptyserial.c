/* Preload library for the AT-E1 stand-in: Mono 6.8's SerialPort.Open asks the port for its modem lines
   (ioctl TIOCMGET), which a pseudo-terminal doesn't have (ENOTTY). Where the real call fails so, this
   ioctl answers with no lines set; every other call passes through. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl( int fd, unsigned long request, ... )
{
   static int ( *real_ioctl )( int, unsigned long, void * ) = 0;
   va_list ap;
   void *arg;
   int res;

   va_start( ap, request );
   arg = va_arg( ap, void * );
   va_end( ap );

   if( real_ioctl == 0 )
      real_ioctl = ( int ( * )( int, unsigned long, void * ) )dlsym( RTLD_NEXT, "ioctl" );

   res = real_ioctl( fd, request, arg );
   if( res == -1 && errno == ENOTTY && request == TIOCMGET )
   {
      *(int *)arg = 0;
      return 0;
   }
   return res;
}
