/*
 * Stand-in for the parts of Windows' kernel32.dll that LorrovikLicence.cs calls, for Linux:
 * GlobalFree, and GetPrivateProfileString reading the INI file with Debian's inih library.
 */
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ini.h>

/* Frees the handle; returns NULL on success, as Windows does. */
void *GlobalFree(void *handle)
{
	free(handle);
	return NULL;
}

/* One look-up of a key in a section, and its answer in the caller's buffer. */
struct lookup
{
	const char *section;
	const char *key;
	char *buffer;
	int size;
	int copied;
};

/* Copies value into buffer, cut to fit size with its NUL; returns the number of characters copied. */
static int copy(char *buffer, const char *value, int size)
{
	int length = (int)strlen(value);

	if (length > size - 1)
	{
		length = size - 1;
	}
	memcpy(buffer, value, length);
	buffer[length] = '\0';
	return length;
}

/* inih handler: copies the first value whose section and key match, without regard to case. */
static int match(void *user, const char *section, const char *name, const char *value)
{
	struct lookup *lookup = user;

	if (lookup->copied < 0 && strcasecmp(section, lookup->section) == 0 && strcasecmp(name, lookup->key) == 0)
	{
		lookup->copied = copy(lookup->buffer, value, lookup->size);
	}
	return 1;
}

/* Copies the value of key in section of the file at path, or defaultValue when there is none. */
int GetPrivateProfileString(const char *section, const char *key, const char *defaultValue, char *buffer, int size, const char *path)
{
	struct lookup lookup = { section, key, buffer, size, -1 };

	ini_parse(path, match, &lookup);
	return lookup.copied >= 0 ? lookup.copied : copy(buffer, defaultValue ? defaultValue : "", size);
}
