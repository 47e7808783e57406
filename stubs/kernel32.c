/* Stand-in for kernel32.dll's GetPrivateProfileStringW, for running MDACheck on Mono.
 * Reads an INI file as Windows does: '\' in the path is a separator, [section] and key=value lines,
 * section and key matched without regard to case, the value trimmed. A file that begins with the
 * FF FE mark is read as UTF-16LE, any other a byte a character. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <wctype.h>

static int Same(const uint16_t *a, const uint16_t *aEnd, const uint16_t *b)
{
    for (; a < aEnd && *b; a++, b++)
        if (towlower(*a) != towlower(*b))
            return 0;
    return a == aEnd && !*b;
}

static int IsSpace(uint16_t c)
{
    return c == ' ' || c == '\t' || c == '\r';
}

/* The path in UTF-8, with '\' turned into '/'. */
static char *FilePath(const uint16_t *path)
{
    size_t n = 0;
    while (path[n])
        n++;
    char *result = malloc(n * 3 + 1), *out = result;
    for (; *path; path++)
    {
        uint32_t c = *path == '\\' ? '/' : *path;
        if (c < 0x80)
            *out++ = (char)c;
        else if (c < 0x800)
        {
            *out++ = (char)(0xC0 | c >> 6);
            *out++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *out++ = (char)(0xE0 | c >> 12);
            *out++ = (char)(0x80 | (c >> 6 & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *out = 0;
    return result;
}

/* The whole file as UTF-16 units, ended with 0; NULL when it can't be read. */
static uint16_t *ReadText(const uint16_t *path)
{
    char *name = FilePath(path);
    FILE *file = fopen(name, "rb");
    free(name);
    if (!file)
        return NULL;
    uint8_t *bytes = NULL;
    size_t size = 0, got;
    do
    {
        bytes = realloc(bytes, size + 4096);
        got = fread(bytes + size, 1, 4096, file);
        size += got;
    } while (got == 4096);
    fclose(file);
    int wide = size >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE;
    size_t count = wide ? size / 2 - 1 : size;
    uint16_t *text = malloc((count + 1) * sizeof(uint16_t));
    for (size_t i = 0; i < count; i++)
        text[i] = wide ? (uint16_t)(bytes[2 + 2 * i] | bytes[3 + 2 * i] << 8) : bytes[i];
    text[count] = 0;
    free(bytes);
    return text;
}

int32_t GetPrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *def,
                                 uint16_t *buffer, int32_t size, const uint16_t *path)
{
    static const uint16_t empty[] = { 0 };
    uint16_t *text = ReadText(path);
    const uint16_t *value = def ? def : empty, *valueEnd = NULL;
    int inSection = 0;
    for (uint16_t *line = text; line && *line && !valueEnd;)
    {
        uint16_t *end = line;
        while (*end && *end != '\n')
            end++;
        uint16_t *next = *end ? end + 1 : end;
        while (line < end && IsSpace(*line))
            line++;
        while (end > line && IsSpace(end[-1]))
            end--;
        if (line < end && *line == '[')
        {
            uint16_t *close = line + 1;
            while (close < end && *close != ']')
                close++;
            inSection = Same(line + 1, close, section);
        }
        else if (inSection)
        {
            uint16_t *equals = line;
            while (equals < end && *equals != '=')
                equals++;
            uint16_t *keyEnd = equals;
            while (keyEnd > line && IsSpace(keyEnd[-1]))
                keyEnd--;
            if (equals < end && Same(line, keyEnd, key))
            {
                value = equals + 1;
                while (value < end && IsSpace(*value))
                    value++;
                valueEnd = end;
            }
        }
        line = next;
    }
    int32_t count = 0;
    while (count < size - 1 && (valueEnd ? value + count < valueEnd : value[count] != 0))
    {
        buffer[count] = value[count];
        count++;
    }
    if (size > 0)
        buffer[count] = 0;
    free(text);
    return count;
}
