/* Stand-in for OMO.dll, the accounting ledger's native library, which is not rebuilt here.
 * It keeps a firm's stock movements in pohyby.txt in the firm's folder, one line each:
 * sklad;druhPohybu;PLU;quantity. A lock on the firm is the file zamok in that folder, so it lasts
 * until unlocked, across runs. The build compiles it into OMO.dll beside each program on Linux. */
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static char locked_path[4096];
static unsigned int locked_sklad;
static int locked;

static int is_folder(const char *path)
{
    struct stat st;
    return path != NULL && stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

static double parse_quantity(const char *text)
{
    char number[64];
    snprintf(number, sizeof number, "%s", text);
    char *comma = strchr(number, ',');
    if (comma) *comma = '.';
    return strtod(number, NULL);
}

static void write_quantity(FILE *file, double quantity)
{
    char number[64];
    snprintf(number, sizeof number, "%.15g", quantity);
    char *point = strchr(number, '.');
    if (point) *point = ',';
    fputs(number, file);
}

/* Reads "PLU;quantity" from line; returns 0 unless PLU is a whole number above 0. */
static int parse_item(char *line, unsigned long *plu, double *quantity)
{
    char *end;
    if (*line < '0' || *line > '9') return 0;
    *plu = strtoul(line, &end, 10);
    if (*plu == 0 || (*end != ';' && *end != '\0')) return 0;
    *quantity = *end == ';' ? parse_quantity(end + 1) : 0;
    return 1;
}

unsigned char ZamkniFirmu(const char *path, unsigned int sklad, unsigned char verzia)
{
    (void)verzia;
    if (!is_folder(path)) return 0x32;
    char name[4200];
    snprintf(name, sizeof name, "%s/zamok", path);
    int lock = open(name, O_CREAT | O_EXCL | O_WRONLY, 0644);
    if (lock < 0) return 0x04;
    close(lock);
    snprintf(locked_path, sizeof locked_path, "%s", path);
    locked_sklad = sklad;
    locked = 1;
    return 0x00;
}

unsigned char OdomkniFirmu(void)
{
    if (!locked) return 0x01;
    char name[4200];
    snprintf(name, sizeof name, "%s/zamok", locked_path);
    remove(name);
    locked = 0;
    return 0x00;
}

/* Goes through the items of polozky, appending each to file when file is given; 0x02 at a bad PLU. */
static unsigned char each_item(const char *polozky, FILE *file, int prijemka, unsigned char druhPohybu)
{
    const char *start = polozky ? polozky : "";
    while (*start) {
        size_t length = strcspn(start, "\n");
        char line[256];
        snprintf(line, sizeof line, "%.*s", (int)length, start);
        line[strcspn(line, "\r")] = '\0';
        start += length + (start[length] == '\n');
        unsigned long plu;
        double quantity;
        if (line[0] == '\0') continue;
        if (!parse_item(line, &plu, &quantity)) return 0x02;
        if (file) {
            fprintf(file, "%u;%u;%lu;", locked_sklad, druhPohybu, plu);
            write_quantity(file, prijemka ? quantity : -quantity);
            fputc('\n', file);
        }
    }
    return 0x00;
}

unsigned char PridajPohybPreCitacku(int prijemka, unsigned char druhPohybu, unsigned int ico,
                                    const char *polozky, const char *cisloPohybu, unsigned int zaokruh)
{
    (void)ico; (void)cisloPohybu; (void)zaokruh;
    if (!locked) return 0x01;
    /* Every item is checked before any is appended, so a bad PLU writes nothing. */
    if (each_item(polozky, NULL, prijemka, druhPohybu) != 0x00) return 0x02;
    char name[4200];
    snprintf(name, sizeof name, "%s/pohyby.txt", locked_path);
    FILE *file = fopen(name, "a");
    if (!file) return 0x5A;
    each_item(polozky, file, prijemka, druhPohybu);
    fclose(file);
    return 0x00;
}

unsigned char VratHodTxt(char **agenda, const char *mrpPath, const char *path)
{
    if (!is_folder(mrpPath)) return 0x32;
    char name[4200];
    snprintf(name, sizeof name, "%s/%s.txt", path, *agenda);
    FILE *out = fopen(name, "w");
    if (!out) return 0x5A;
    snprintf(name, sizeof name, "%s/pohyby.txt", mrpPath);
    FILE *in = fopen(name, "r");
    unsigned long *plus = NULL;
    double *sums = NULL;
    size_t count = 0;
    char line[256];
    while (in && fgets(line, sizeof line, in)) {
        /* Skip sklad and druhPohybu; the rest of the line is PLU;quantity. */
        char *item = strchr(line, ';');
        item = item ? strchr(item + 1, ';') : NULL;
        unsigned long plu;
        double quantity;
        if (!item || !parse_item(item + 1, &plu, &quantity)) continue;
        size_t i = 0;
        while (i < count && plus[i] != plu) i++;
        if (i == count) {
            plus = realloc(plus, (count + 1) * sizeof *plus);
            sums = realloc(sums, (count + 1) * sizeof *sums);
            plus[i] = plu;
            sums[i] = 0;
            count++;
        }
        sums[i] += quantity;
    }
    for (size_t i = 0; i < count; i++) {
        fprintf(out, "%lu;", plus[i]);
        write_quantity(out, sums[i]);
        fputc('\n', out);
    }
    if (in) fclose(in);
    fclose(out);
    free(plus);
    free(sums);
    return 0x00;
}
