/* Stand-in for the Windows kernel32.dll under Mono on Linux (reached through the dllmap in
   GallaVio.Net.dll.config): FileTimeToSystemTime and FormatMessage, as src/Ftp.cs calls them. */
#include <errno.h>
#include <stdint.h>
#include <string.h>

typedef struct { uint32_t low, high; } FILETIME;
typedef struct { short Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds; } SYSTEMTIME;

/* FILETIME counts 100 ns units since 1601-01-01 (UTC); no zone shift is made. */
int FileTimeToSystemTime(const FILETIME *ft, SYSTEMTIME *st)
{
	uint64_t t = ((uint64_t)ft->high << 32) | ft->low;
	int64_t days = t / 864000000000ULL, rest = t % 864000000000ULL;
	/* days since 1601-01-01 to a civil date, counted from 0000-03-01 */
	int64_t z = days + 584694, era = z / 146097, doe = z - era * 146097;
	int64_t yoe = (doe - doe / 1460 + doe / 36524 - doe / 146096) / 365;
	int64_t doy = doe - (365 * yoe + yoe / 4 - yoe / 100), mp = (5 * doy + 2) / 153;

	if(t >= 0x8000000000000000ULL)
	{
		errno = 87;
		return 0;
	}
	st->Day = doy - (153 * mp + 2) / 5 + 1;
	st->Month = mp < 10 ? mp + 3 : mp - 9;
	st->Year = era * 400 + yoe + (st->Month <= 2);
	st->DayOfWeek = (days + 1) % 7;
	st->Hour = rest / 36000000000LL;
	st->Minute = rest / 600000000 % 60;
	st->Second = rest / 10000000 % 60;
	st->Milliseconds = rest / 10000 % 1000;
	errno = 0;
	return 1;
}

/* The system text of the Win32 codes that the stand-ins set; 0 for any other code. */
int FormatMessage(int flags, void *source, int messageId, int languageId, char *buffer, int size, void *arguments)
{
	const char *text;

	switch(messageId)
	{
		case 2: text = "The system cannot find the file specified."; break;
		case 6: text = "The handle is invalid."; break;
		case 18: text = "There are no more files."; break;
		default: return 0;
	}
	if(!(flags & 0x1000) || size <= (int)strlen(text))
		return 0;
	strcpy(buffer, text);
	return strlen(text);
}
