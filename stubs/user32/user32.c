/*
 * Stand-in (sustituto) de user32.dll de Windows, para probar CybeLia con mono en Linux.
 * No es Windows: las llamadas de ventanas devuelven «bien» y no hacen nada. SendInput escribe
 * cada entrada que recibe como una línea, en la salida de errores o, si está puesta la variable
 * CYBELIA_ENTRADAS, al final del archivo que nombra (así las pruebas pueden leerlo):
 *   raton dx dy datos flags        teclado vk scan flags
 * Se compila como libuser32.so; mono la encuentra por LD_LIBRARY_PATH.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { int32_t dx, dy; uint32_t datos, flags, hora; uintptr_t extra; } raton;
typedef struct { uint16_t vk, scan; uint32_t flags, hora; uintptr_t extra; } teclado;
typedef struct { uint32_t tipo; union { raton mi; teclado ki; } u; } entrada;

int AddClipboardFormatListener(void *ventana) { return 1; }
int RemoveClipboardFormatListener(void *ventana) { return 1; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *ventana, int msg, intptr_t w, intptr_t l) { return 0; }
int ShowWindow(void *ventana, int como) { return 1; }
int SetWindowPos(void *ventana, void *despues, int x, int y, int cx, int cy, unsigned flags) { return 1; }
int SetForegroundWindow(void *ventana) { return 1; }
int FlashWindowEx(void *info) { return 1; }

unsigned SendInput(unsigned n, entrada *e, int tam)
{
    const char *ruta = getenv("CYBELIA_ENTRADAS");
    FILE *f = ruta && *ruta ? fopen(ruta, "a") : stderr;
    if (!f) f = stderr;
    for (unsigned i = 0; i < n; i++)
    {
        if (e[i].tipo == 0)
            fprintf(f, "raton %d %d %d 0x%x\n", e[i].u.mi.dx, e[i].u.mi.dy, (int32_t)e[i].u.mi.datos, e[i].u.mi.flags);
        else if (e[i].tipo == 1)
            fprintf(f, "teclado 0x%02x 0x%x 0x%x\n", e[i].u.ki.vk, e[i].u.ki.scan, e[i].u.ki.flags);
    }
    if (f != stderr) fclose(f); else fflush(f);
    return n;
}
