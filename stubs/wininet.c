/* Stand-in for the Windows wininet.dll under Mono on Linux: a small FTP client over sockets
   (RFC 959) with the entry points that src/Ftp.cs and src/GallaVio.Net.cs declare. Errors are
   the WinInet codes, handed to Marshal.GetLastWin32Error through errno. */
#include <arpa/inet.h>
#include <ctype.h>
#include <errno.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netdb.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_NO_MORE_FILES 18
#define ERROR_INTERNET_EXTENDED_ERROR 12003
#define ERROR_INTERNET_NAME_NOT_RESOLVED 12007
#define ERROR_INTERNET_LOGIN_FAILURE 12015
#define ERROR_INTERNET_CANNOT_CONNECT 12029
#define ERROR_FTP_DROPPED 12111
#define INTERNET_FLAG_PASSIVE 0x08000000
#define GENERIC_WRITE 0x40000000
#define MAX_HANDLES 256

typedef struct { uint32_t low, high; } FILETIME;

typedef struct {
	uint32_t FileAttributes;
	FILETIME CreationTime, LastAccessTime, LastWriteTime;
	uint32_t FileSizeHigh, FileSizeLow, Reserved0, Reserved1;
	char FileName[260];
	char AlternateFileName[14];
} WIN32_FIND_DATA;

enum { FREE, SESSION, CONNECTION, FILE_HANDLE, FIND };

typedef struct {
	int kind;
	int ctrl, passive, rlen, rpos;	/* CONNECTION: the control connection */
	char rbuf[4096];
	int data, conn;			/* FILE_HANDLE: the data connection and its CONNECTION */
	WIN32_FIND_DATA *found;		/* FIND: the matching entries */
	int count, next;
} handle;

static handle handles[MAX_HANDLES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
/* As in WinInet, the last response belongs to the thread. */
static __thread char last_response[8192];

static int ok(int result)
{
	errno = 0;
	return result;
}

static int fail(int code)
{
	errno = code;
	return 0;
}

static int new_handle(int kind)
{
	int i;
	pthread_mutex_lock(&lock);
	for(i = 0; i < MAX_HANDLES && handles[i].kind != FREE; i++);
	if(i < MAX_HANDLES)
	{
		memset(&handles[i], 0, sizeof(handle));
		handles[i].kind = kind;
		handles[i].ctrl = handles[i].data = -1;
	}
	pthread_mutex_unlock(&lock);
	return i < MAX_HANDLES ? i + 1 : 0;
}

static handle *get(int h, int kind)
{
	if(h < 1 || h > MAX_HANDLES || handles[h - 1].kind != kind)
		return 0;
	return &handles[h - 1];
}

/* Reads one line of the control connection, without its CRLF; -1 when it is closed. */
static int read_line(handle *c, char *line, int size)
{
	int n = 0;
	for(;;)
	{
		if(c->rpos == c->rlen)
		{
			c->rlen = recv(c->ctrl, c->rbuf, sizeof(c->rbuf), 0);
			c->rpos = 0;
			if(c->rlen <= 0)
			{
				c->rlen = 0;
				return -1;
			}
		}
		char ch = c->rbuf[c->rpos++];
		if(ch == '\n')
			break;
		if(ch != '\r' && n < size - 1)
			line[n++] = ch;
	}
	line[n] = 0;
	return n;
}

/* Reads a whole reply into last_response; its code, or -1 when the connection is closed. */
static int read_reply(handle *c)
{
	char line[1024];
	int code, used = 0;

	last_response[0] = 0;
	do
	{
		if(read_line(c, line, sizeof(line)) < 0)
			return -1;
		used += snprintf(last_response + used, sizeof(last_response) - used, "%s\r\n", line);
		if(used >= (int)sizeof(last_response))
			used = sizeof(last_response) - 1;
	} while(!(strlen(line) >= 4 && isdigit((unsigned char)line[0]) && line[3] == ' '
		&& strncmp(line, last_response, 3) == 0));
	code = atoi(line);
	return code == 421 ? -1 : code;
}

/* Sends a command and reads its reply: the code, or -1 when the connection is gone. */
static int command(handle *c, const char *format, const char *arg)
{
	char text[1100];
	int n = snprintf(text, sizeof(text), format, arg);
	if(n >= (int)sizeof(text) - 2)
		n = sizeof(text) - 3;
	strcpy(text + n, "\r\n");
	if(send(c->ctrl, text, n + 2, MSG_NOSIGNAL) != n + 2)
		return -1;
	return read_reply(c);
}

/* Turns a reply code into the result of a call. */
static int reply_result(int code)
{
	if(code < 0)
		return fail(ERROR_FTP_DROPPED);
	if(code >= 400)
		return fail(ERROR_INTERNET_EXTENDED_ERROR);
	return ok(1);
}

/* open_data's failure: -1, with errno set to the WinInet code. */
static int data_failed(int error)
{
	errno = error;
	return -1;
}

/* open_data's failure on a refused reply (or a closed connection, code -1). */
static int refused(int code)
{
	return data_failed(code < 0 ? ERROR_FTP_DROPPED : ERROR_INTERNET_EXTENDED_ERROR);
}

static int connect_to(struct sockaddr_in *address)
{
	int s = socket(AF_INET, SOCK_STREAM, 0);
	if(s >= 0 && connect(s, (struct sockaddr *)address, sizeof(*address)) != 0)
	{
		close(s);
		s = -1;
	}
	return s;
}

/* Opens the data connection for a transfer command (PASV or PORT), sends the command and reads
   its first reply. The data socket, or -1 with errno set to the WinInet code. */
static int open_data(handle *c, const char *format, const char *arg)
{
	struct sockaddr_in address;
	socklen_t length = sizeof(address);
	int listener = -1, s = -1, code;
	unsigned h1, h2, h3, h4, p1, p2;

	if(c->passive)
	{
		code = command(c, "PASV", 0);
		char *p = strchr(last_response, '(');
		if(code < 0 || code >= 400 || p == 0
			|| sscanf(p, "(%u,%u,%u,%u,%u,%u)", &h1, &h2, &h3, &h4, &p1, &p2) != 6)
			return refused(code);
		memset(&address, 0, sizeof(address));
		address.sin_family = AF_INET;
		address.sin_addr.s_addr = htonl(h1 << 24 | h2 << 16 | h3 << 8 | h4);
		address.sin_port = htons(p1 << 8 | p2);
		if((s = connect_to(&address)) < 0)
			return data_failed(ERROR_INTERNET_CANNOT_CONNECT);
	}
	else
	{
		char port[64];
		getsockname(c->ctrl, (struct sockaddr *)&address, &length);
		address.sin_port = 0;
		listener = socket(AF_INET, SOCK_STREAM, 0);
		if(listener < 0 || bind(listener, (struct sockaddr *)&address, sizeof(address)) != 0
			|| listen(listener, 1) != 0
			|| getsockname(listener, (struct sockaddr *)&address, &length) != 0)
		{
			if(listener >= 0)
				close(listener);
			return data_failed(ERROR_INTERNET_CANNOT_CONNECT);
		}
		uint32_t ip = ntohl(address.sin_addr.s_addr);
		unsigned p = ntohs(address.sin_port);
		snprintf(port, sizeof(port), "PORT %u,%u,%u,%u,%u,%u",
			ip >> 24, ip >> 16 & 255, ip >> 8 & 255, ip & 255, p >> 8, p & 255);
		code = command(c, "%s", port);
		if(code < 0 || code >= 400)
		{
			close(listener);
			return refused(code);
		}
	}

	code = command(c, format, arg);
	if(code < 0 || code >= 400)
	{
		if(s >= 0)
			close(s);
		if(listener >= 0)
			close(listener);
		return refused(code);
	}
	if(listener >= 0)
	{
		s = accept(listener, 0, 0);
		close(listener);
		if(s < 0)
			return data_failed(ERROR_INTERNET_CANNOT_CONNECT);
	}
	return s;
}

/* Closes a data connection and reads the transfer's final reply. */
static int close_data(handle *c, int s)
{
	close(s);
	return reply_result(read_reply(c));
}

/* Sets the transfer type from the flags: 1 ASCII, 2 binary. */
static int set_type(handle *c, int flags)
{
	if((flags & 3) == 0)
		return ok(1);
	return reply_result(command(c, "TYPE %s", (flags & 3) == 1 ? "A" : "I"));
}

static int read_all(int s, char *buffer, int size)
{
	int total = 0, n;
	while(total < size && (n = recv(s, buffer + total, size - total, 0)) > 0)
		total += n;
	return total;
}

static int send_all(int s, const char *buffer, int size)
{
	int total = 0, n;
	while(total < size && (n = send(s, buffer + total, size - total, MSG_NOSIGNAL)) > 0)
		total += n;
	return total == size;
}

/* "*" and "?" matching, where "*.*" matches every name. */
static int matches(const char *pattern, const char *name)
{
	if(strcmp(pattern, "*.*") == 0)
		return 1;
	for(; *pattern; pattern++, name++)
	{
		if(*pattern == '*')
		{
			for(;; name++)
			{
				if(matches(pattern + 1, name))
					return 1;
				if(*name == 0)
					return 0;
			}
		}
		if(*name == 0 || (*pattern != '?' && *pattern != *name))
			return 0;
	}
	return *name == 0;
}

static FILETIME to_filetime(int year, int month, int day, int hour, int minute)
{
	/* days from 1601-01-01, counted from 0000-03-01 */
	int y = year - (month <= 2), era = y / 400, yoe = y - era * 400;
	int doy = (153 * (month + (month > 2 ? -3 : 9)) + 2) / 5 + day - 1;
	int64_t days = era * 146097LL + yoe * 365 + yoe / 4 - yoe / 100 + doy - 584694;
	uint64_t t = ((uint64_t)days * 86400 + hour * 3600 + minute * 60) * 10000000ULL;
	FILETIME ft = { (uint32_t)t, (uint32_t)(t >> 32) };
	return ft;
}

/* Parses one "ls -l" line into find data; 0 when it is no entry (a "total" line). */
static int parse_entry(char *line, WIN32_FIND_DATA *data)
{
	static const char *months = "JanFebMarAprMayJunJulAugSepOctNovDec";
	char *field[8], *p = line;
	int i, day, hour = 0, minute = 0, year;
	unsigned long long size;
	time_t now = time(0);
	struct tm today;

	for(i = 0; i < 8; i++)
	{
		while(*p == ' ')
			p++;
		field[i] = p;
		while(*p && *p != ' ')
			p++;
		if(*p == 0)
			return 0;
		*p++ = 0;
	}
	while(*p == ' ')
		p++;
	const char *month = strstr(months, field[5]);
	if(*p == 0 || strlen(field[5]) != 3 || month == 0)
		return 0;
	if(field[0][0] == 'l' && strstr(p, " -> "))
		*strstr(p, " -> ") = 0;

	memset(data, 0, sizeof(*data));
	data->FileAttributes = field[0][0] == 'd' ? 0x10 : 0x80;
	size = strtoull(field[4], 0, 10);
	data->FileSizeHigh = size >> 32;
	data->FileSizeLow = (uint32_t)size;
	day = atoi(field[6]);
	gmtime_r(&now, &today);
	year = today.tm_year + 1900;
	if(sscanf(field[7], "%d:%d", &hour, &minute) != 2)
	{
		year = atoi(field[7]);
		hour = minute = 0;
	}
	data->LastWriteTime = to_filetime(year, (month - months) / 3 + 1, day, hour, minute);
	snprintf(data->FileName, sizeof(data->FileName), "%s", p);
	return 1;
}

int InternetOpenA(const char *agent, int accessType, const char *proxy, const char *bypass, int flags)
{
	int h = new_handle(SESSION);
	return h ? ok(h) : fail(12001);
}

int InternetConnectA(int session, const char *server, int port, const char *user, const char *password,
	int service, int flags, int context)
{
	struct addrinfo hints, *found;
	struct sockaddr_in address;
	int h, code;
	handle *c;

	if(get(session, SESSION) == 0)
		return fail(ERROR_INVALID_HANDLE);
	memset(&hints, 0, sizeof(hints));
	hints.ai_family = AF_INET;
	hints.ai_socktype = SOCK_STREAM;
	if(getaddrinfo(server, 0, &hints, &found) != 0)
		return fail(ERROR_INTERNET_NAME_NOT_RESOLVED);
	memcpy(&address, found->ai_addr, sizeof(address));
	freeaddrinfo(found);
	address.sin_port = htons(port ? port : 21);

	if((h = new_handle(CONNECTION)) == 0)
		return fail(12001);
	c = get(h, CONNECTION);
	c->passive = (flags & INTERNET_FLAG_PASSIVE) != 0;
	if((c->ctrl = connect_to(&address)) < 0)
	{
		c->kind = FREE;
		return fail(ERROR_INTERNET_CANNOT_CONNECT);
	}
	code = read_reply(c);
	if(code >= 0 && code < 400)
	{
		code = command(c, "USER %s", user ? user : "anonymous");
		if(code == 331 || code == 332)
			code = command(c, "PASS %s", password ? password : "");
	}
	if(code < 0 || code >= 400)
	{
		close(c->ctrl);
		c->kind = FREE;
		return fail(code < 0 ? ERROR_FTP_DROPPED : ERROR_INTERNET_LOGIN_FAILURE);
	}
	return ok(h);
}

int InternetCloseHandle(int h)
{
	handle *x = (h >= 1 && h <= MAX_HANDLES) ? &handles[h - 1] : 0, *c;
	int result = 1;

	if(x == 0 || x->kind == FREE)
		return fail(ERROR_INVALID_HANDLE);
	if(x->kind == CONNECTION)
		close(x->ctrl);
	else if(x->kind == FILE_HANDLE && (c = get(x->conn, CONNECTION)) != 0)
		result = close_data(c, x->data);
	else if(x->kind == FILE_HANDLE)
		close(x->data);
	else if(x->kind == FIND)
		free(x->found);
	x->kind = FREE;
	return result ? ok(1) : 0;
}

int InternetGetLastResponseInfoA(int *error, char *buffer, int *length)
{
	int n = strlen(last_response);
	if(n > *length - 1)
		n = *length > 0 ? *length - 1 : 0;
	memcpy(buffer, last_response, n);
	buffer[n] = 0;
	*length = n;
	*error = 0;
	return ok(1);
}

int FtpGetCurrentDirectoryA(int h, char *buffer, int *size)
{
	handle *c = get(h, CONNECTION);
	char *first, *last;
	int code, n;

	if(c == 0)
		return fail(ERROR_INVALID_HANDLE);
	code = command(c, "PWD", 0);
	if(code < 0 || code >= 400)
		return reply_result(code);
	first = strchr(last_response, '"');
	last = strrchr(last_response, '"');
	if(first == 0 || last == first)
		return fail(ERROR_INTERNET_EXTENDED_ERROR);
	n = last - first - 1;
	if(n > *size - 1)
		n = *size - 1;
	memcpy(buffer, first + 1, n);
	buffer[n] = 0;
	*size = n;
	return ok(1);
}

static int simple_command(int h, const char *format, const char *arg)
{
	handle *c = get(h, CONNECTION);
	return c ? reply_result(command(c, format, arg)) : fail(ERROR_INVALID_HANDLE);
}

int FtpSetCurrentDirectoryA(int h, const char *directory)
{
	return simple_command(h, "CWD %s", directory);
}

int FtpCreateDirectoryA(int h, const char *directory)
{
	return simple_command(h, "MKD %s", directory);
}

int FtpRemoveDirectoryA(int h, const char *directory)
{
	return simple_command(h, "RMD %s", directory);
}

int FtpDeleteFileA(int h, const char *file)
{
	return simple_command(h, "DELE %s", file);
}

int FtpRenameFileA(int h, const char *from, const char *to)
{
	return simple_command(h, "RNFR %s", from) ? simple_command(h, "RNTO %s", to) : 0;
}

int FtpCommandA(int h, int expectResponse, int flags, const char *text, int context, int commandHandle)
{
	return simple_command(h, "%s", text);
}

int FtpFindFirstFileA(int h, const char *search, WIN32_FIND_DATA *data, int flags, int context)
{
	handle *c = get(h, CONNECTION), *f;
	char directory[1024] = "", *listing = 0, *line, *end;
	const char *pattern = search, *slash;
	int s, size = 0, used = 0, n, found;

	if(c == 0)
		return fail(ERROR_INVALID_HANDLE);
	slash = strrchr(search, '/') ? strrchr(search, '/') : strrchr(search, '\\');
	if(slash)
	{
		snprintf(directory, sizeof(directory), " %.*s", (int)(slash - search), search);
		pattern = slash + 1;
	}
	if(*pattern == 0)
		pattern = "*";

	if((s = open_data(c, "LIST%s", directory)) < 0)
		return 0;
	do
	{
		if(used == size)
			listing = realloc(listing, (size += 65536) + 1);
		used += (n = read_all(s, listing + used, size - used));
	} while(n > 0);
	listing[used] = 0;
	if(!close_data(c, s))
	{
		free(listing);
		return 0;
	}

	int fh = new_handle(FIND);
	if(fh == 0)
	{
		free(listing);
		return fail(12001);
	}
	f = get(fh, FIND);
	found = 0;
	for(line = listing; *line; line = end)
	{
		end = strchr(line, '\n') ? strchr(line, '\n') + 1 : line + strlen(line);
		char text[1024];
		snprintf(text, sizeof(text), "%.*s", (int)(end - line), line);
		text[strcspn(text, "\r\n")] = 0;
		f->found = realloc(f->found, (found + 1) * sizeof(WIN32_FIND_DATA));
		if(parse_entry(text, &f->found[found]) && matches(pattern, f->found[found].FileName))
			found++;
	}
	free(listing);
	f->count = found;
	if(found == 0)
	{
		InternetCloseHandle(fh);
		return fail(ERROR_NO_MORE_FILES);
	}
	*data = f->found[0];
	f->next = 1;
	return ok(fh);
}

int InternetFindNextFileA(int h, WIN32_FIND_DATA *data)
{
	handle *f = get(h, FIND);
	if(f == 0)
		return fail(ERROR_INVALID_HANDLE);
	if(f->next >= f->count)
		return fail(ERROR_NO_MORE_FILES);
	*data = f->found[f->next++];
	return ok(1);
}

int FtpOpenFileA(int h, const char *file, unsigned access, unsigned flags, int context)
{
	handle *c = get(h, CONNECTION);
	int s, fh;

	if(c == 0)
		return fail(ERROR_INVALID_HANDLE);
	if(!set_type(c, flags))
		return 0;
	if((s = open_data(c, access & GENERIC_WRITE ? "STOR %s" : "RETR %s", file)) < 0)
		return 0;
	if((fh = new_handle(FILE_HANDLE)) == 0)
	{
		close_data(c, s);
		return fail(12001);
	}
	handles[fh - 1].data = s;
	handles[fh - 1].conn = h;
	return ok(fh);
}

int InternetReadFile(int h, char *buffer, int size, int *read)
{
	handle *f = get(h, FILE_HANDLE);
	if(f == 0)
		return fail(ERROR_INVALID_HANDLE);
	errno = 0;
	*read = read_all(f->data, buffer, size);
	/* a failed recv, when the data connection broke, leaves errno set */
	return errno == 0 ? ok(1) : fail(ERROR_FTP_DROPPED);
}

int InternetWriteFile(int h, const char *buffer, int size, int *written)
{
	handle *f = get(h, FILE_HANDLE);
	if(f == 0)
		return fail(ERROR_INVALID_HANDLE);
	if(!send_all(f->data, buffer, size))
	{
		*written = 0;
		return fail(ERROR_FTP_DROPPED);
	}
	*written = size;
	return ok(1);
}

/* Local paths take "\" as a separator, as on Windows. */
static FILE *open_local(const char *path, const char *mode)
{
	char name[4096];
	int i;
	snprintf(name, sizeof(name), "%s", path);
	for(i = 0; name[i]; i++)
		if(name[i] == '\\')
			name[i] = '/';
	return fopen(name, mode);
}

int FtpGetFileA(int h, const char *remote, const char *local, int failIfExists, unsigned attributes,
	int flags, int context)
{
	handle *c = get(h, CONNECTION);
	char buffer[65536];
	FILE *out;
	int s, n;

	if(c == 0)
		return fail(ERROR_INVALID_HANDLE);
	if(!set_type(c, flags) || (s = open_data(c, "RETR %s", remote)) < 0)
		return 0;
	if((out = open_local(local, "wb")) == 0)
	{
		close_data(c, s);
		return fail(ERROR_FILE_NOT_FOUND);
	}
	while((n = read_all(s, buffer, sizeof(buffer))) > 0)
		fwrite(buffer, 1, n, out);
	fclose(out);
	return close_data(c, s);
}

int FtpPutFileA(int h, const char *local, const char *remote, int flags, int context)
{
	handle *c = get(h, CONNECTION);
	char buffer[65536];
	FILE *in;
	int s, n, sent = 1;

	if(c == 0)
		return fail(ERROR_INVALID_HANDLE);
	if((in = open_local(local, "rb")) == 0)
		return fail(ERROR_FILE_NOT_FOUND);
	if(!set_type(c, flags) || (s = open_data(c, "STOR %s", remote)) < 0)
	{
		fclose(in);
		return 0;
	}
	while(sent && (n = fread(buffer, 1, sizeof(buffer), in)) > 0)
		sent = send_all(s, buffer, n);
	fclose(in);
	if(!close_data(c, s))
		return 0;
	return sent ? ok(1) : fail(ERROR_FTP_DROPPED);
}

int InternetGetConnectedState(int *flags, int reserved)
{
	struct ifaddrs *list, *i;
	int connected = 0;

	if(getifaddrs(&list) == 0)
	{
		for(i = list; i; i = i->ifa_next)
			if(i->ifa_addr && (i->ifa_flags & IFF_UP) && !(i->ifa_flags & IFF_LOOPBACK)
				&& (i->ifa_addr->sa_family == AF_INET || i->ifa_addr->sa_family == AF_INET6))
				connected = 1;
		freeifaddrs(list);
	}
	*flags = connected ? 0x02 : 0;
	return connected ? ok(1) : fail(0);
}
