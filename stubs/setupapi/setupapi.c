/* Stand-in for Windows' setupapi.dll, of which DriverInstall calls only SetupCopyOEMInf (stage an
 * INF in the driver store). Built as libsetupapi.so, which Mono loads for "setupapi.dll" from
 * LD_LIBRARY_PATH. Settings (environment variables):
 *   SETUPAPI_PROGRAMFILES  folder a Windows path's root stands for (default /opt/ProgramFiles)
 *   SETUPAPI_INFDIR        the driver store the INF is staged in as oemN.inf
 *                          (default /opt/DriverStore) */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define SP_COPY_NEWER 0x00000004

static const char *setting(const char *name, const char *fallback)
{
	const char *value = getenv(name);
	return value && *value ? value : fallback;
}

/* Reads a whole file; NULL with errno set when it cannot. */
static char *slurp(const char *path, long *len)
{
	FILE *f = fopen(path, "rb");
	char *buf;
	if (!f)
		return NULL;
	fseek(f, 0, SEEK_END);
	*len = ftell(f);
	rewind(f);
	buf = malloc(*len + 1);
	if (buf && fread(buf, 1, *len, f) != (size_t)*len) {
		free(buf);
		buf = NULL;
		errno = EIO;
	}
	fclose(f);
	return buf;
}

/* Returns TRUE once the INF is staged; else FALSE with errno, which Mono hands to
 * Marshal.GetLastWin32Error (ENOENT = 2 = ERROR_FILE_NOT_FOUND). */
int SetupCopyOEMInf(const char *SourceInfFileName, const char *OEMSourceMediaLocation, int OEMSourceMediaType,
	int CopyStyle, char *DestinationInfFileName, int DestinationInfFileNameSize, int *RequiredSize,
	char *DestinationInfFileNameComponent)
{
	const char *store = setting("SETUPAPI_INFDIR", "/opt/DriverStore");
	char source[4096], staged[4096], *p, *data, *old;
	long len, oldLen;
	int n, same, ok, found = 0;
	FILE *f;

	/* "\dir\a.inf" (Mono's Program Files folder is "") -> <SETUPAPI_PROGRAMFILES>/dir/a.inf */
	snprintf(source, sizeof source, "%s/%s", setting("SETUPAPI_PROGRAMFILES", "/opt/ProgramFiles"), SourceInfFileName);
	for (p = source; *p; p++)
		if (*p == '\\')
			*p = '/';
	if (!(data = slurp(source, &len)))
		return 0;
	mkdir(store, 0755);
	for (n = 0;; n++) {
		snprintf(staged, sizeof staged, "%s/oem%d.inf", store, n);
		if (!(old = slurp(staged, &oldLen)))
			break;
		same = oldLen == len && !memcmp(old, data, len);
		free(old);
		if (same && (CopyStyle & SP_COPY_NEWER)) {
			found = 1;
			break;
		}
	}
	if (!found) {
		if (!(f = fopen(staged, "wb"))) {
			free(data);
			return 0;
		}
		ok = fwrite(data, 1, len, f) == (size_t)len;
		if (fclose(f) || !ok) {
			free(data);
			return 0;
		}
	}
	free(data);
	if (RequiredSize)
		*RequiredSize = (int)strlen(staged) + 1; /* counted with its NUL, as Windows does */
	return 1;
}
