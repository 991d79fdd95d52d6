/* Stand-in for the Windows kernel32 functions that QuadeTia imports, preloaded under Mono.
   A disk \\.\NAME is the file NAME in $DISKS; a handle is a file descriptor opened
   through Mono's own io layer (System.IO.MonoIO.Open), so that FileStream takes it. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

void *mono_get_corlib(void);
void *mono_class_from_name(void *bild, const char *namensraum, const char *name);
void *mono_method_desc_new(const char *beschreibung, int mitNamensraum);
void *mono_method_desc_search_in_class(void *beschreibung, void *klasse);
void *mono_string_new(void *domaene, const char *text);
void *mono_domain_get(void);
void *mono_runtime_invoke(void *methode, void *objekt, void **argumente, void **ausnahme);
void *mono_object_unbox(void *objekt);

static char passwort[32];
static int passwortGesetzt;

static void pfadBilden(char *pfad, const char *name)
{
    if (strncmp(name, "\\\\.\\", 4) == 0)
        snprintf(pfad, 4096, "%s/%s", getenv("DISKS"), name + 4);
    else
        snprintf(pfad, 4096, "%s", name);
}

/* Füllt die ganze Datei mit Nullen */
static int nullen(int fd)
{
    static char block[1 << 20];
    struct stat st;
    if (fstat(fd, &st) != 0)
        return 0;
    for (off_t pos = 0; pos < st.st_size; pos += sizeof block)
        if (pwrite(fd, block, st.st_size - pos < (off_t)sizeof block ? st.st_size - pos : (off_t)sizeof block, pos) < 0)
            return 0;
    return 1;
}

intptr_t CreateFile(const char *name, uint32_t zugriff, uint32_t teilen, void *sicherheit, uint32_t erstellen, uint32_t attribute, void *vorlage)
{
    char pfad[4096];
    pfadBilden(pfad, name);
    void *beschreibung = mono_method_desc_new("System.IO.MonoIO:Open(string,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)", 1);
    void *methode = mono_method_desc_search_in_class(beschreibung, mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO"));
    int32_t modus = 3 /* Open */, rechte = (zugriff & 0x40000000) ? 3 /* ReadWrite */ : 1 /* Read */, teilung = teilen, optionen = 0, fehler = 0;
    void *argumente[] = { mono_string_new(mono_domain_get(), pfad), &modus, &rechte, &teilung, &optionen, &fehler };
    return *(intptr_t *)mono_object_unbox(mono_runtime_invoke(methode, NULL, argumente, NULL));
}

int DeviceIoControl(intptr_t handle, uint32_t code, unsigned char *ein, uint32_t einGroesse, void *aus, uint32_t ausGroesse, uint32_t *zurueck, void *overlapped)
{
    *zurueck = 0;
    errno = EINVAL;
    if (code == 0x00090018 || code == 0x00090020) /* FSCTL_LOCK_VOLUME, FSCTL_DISMOUNT_VOLUME */
        return 1;
    if (code == 0x0007405C) { /* IOCTL_DISK_GET_LENGTH_INFO */
        struct stat st;
        if (fstat(handle, &st) != 0)
            return 0;
        *(int64_t *)aus = st.st_size;
        return 1;
    }
    if (code == 0x002D9640) /* IOCTL_STORAGE_REINITIALIZE_MEDIA */
        return nullen(handle);
    if (code == 0x0004D02C) { /* IOCTL_ATA_PASS_THROUGH: Befehl im CurrentTaskFile, Daten ab DataBufferOffset */
        unsigned char befehl = ein[46], *daten = ein + *(uint64_t *)(ein + 24);
        if (befehl == 0xF1) {
            memcpy(passwort, daten + 2, 32);
            return passwortGesetzt = 1;
        }
        if (befehl == 0xF3)
            return passwortGesetzt;
        if (befehl == 0xF4 && passwortGesetzt && memcmp(passwort, daten + 2, 32) == 0) {
            passwortGesetzt = 0;
            return nullen(handle);
        }
        errno = EACCES;
    }
    return 0;
}

int DeleteVolumeMountPoint(const char *mountPoint)
{
    char pfad[4096];
    snprintf(pfad, sizeof pfad, "%s/%.*s", getenv("DISKS"), (int)strcspn(mountPoint, "\\"), mountPoint);
    return unlink(pfad) == 0;
}
