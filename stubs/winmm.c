/* Stand-in for winmm.dll off Windows: a sound device is not rebuilt here, so PlaySound plays
   nothing. It writes each call to standard error and, for a file name, reports whether the file
   opens as a RIFF/WAVE file. */
#include <stdio.h>
#include <string.h>

#define SND_FILENAME 0x00020000

int PlaySound(const char *sound, void *module, unsigned flags)
{
    int ok = 1;
    if (sound && (flags & SND_FILENAME))
    {
        char head[12];
        FILE *file = fopen(sound, "rb");
        ok = file && fread(head, 1, 12, file) == 12 && !memcmp(head, "RIFF", 4) && !memcmp(head + 8, "WAVE", 4);
        if (file)
            fclose(file);
    }
    fprintf(stderr, "PlaySound(%s, 0x%x) -> %s\n", sound ? sound : "NULL", flags, ok ? "TRUE" : "FALSE");
    return ok;
}
