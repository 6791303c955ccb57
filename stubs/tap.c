/* Stand-in for the TAP-Windows adapter and RouteDll.dll, which Tap calls on Windows.
 * Loaded with LD_PRELOAD, it serves Tap's kernel32.dll imports CreateFile and DeviceIoControl
 * (Mono resolves them among the process's own symbols); as libRouteDll.so on LD_LIBRARY_PATH
 * it serves RouteDll.dll's #1 (AdjustRoute) and #2 (GetTapIfIndex).
 * The adapter is the Linux tun device TUN_NAME, the name stubs/registry gives its connection. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include <net/if.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <linux/if_tun.h>
#include <linux/rtnetlink.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/debug-helpers.h>

#define TUN_NAME "hideme0"
#define TAP_IOCTL_SET_MEDIA_STATUS ((0x22 << 16) | (6 << 2))

static intptr_t tun = -1;
static pid_t owner;

/* Opens /dev/net/tun through Mono's own file layer, as Tap's FileStream takes no other handle. */
intptr_t CreateFile(const char *filename, int32_t access, int32_t share, int security, int32_t mode, int flags, void *template) {
	MonoMethodDesc *desc = mono_method_desc_new("System.IO.MonoIO:Open(string,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)", 1);
	MonoMethod *open = mono_method_desc_search_in_class(desc, mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO"));
	int32_t options = 0, error = 0;
	void *args[] = { mono_string_new(mono_domain_get(), "/dev/net/tun"), &mode, &access, &share, &options, &error };
	intptr_t fd = *(intptr_t *) mono_object_unbox(mono_runtime_invoke(open, NULL, args, NULL));
	mono_method_desc_free(desc);
	struct ifreq ifr = { .ifr_flags = IFF_TUN | IFF_NO_PI };
	strcpy(ifr.ifr_name, TUN_NAME);
	if (fd < 0 || ioctl(fd, TUNSETIFF, &ifr) < 0) return -1;
	owner = getpid();
	return tun = fd;
}

/* Closing the adapter's handle ends the reads pending on it, as on Windows: the tun is deleted at once.
 * The children that Mono forks close it too, and leave it alone. */
int close(int fd) {
	static int (*next)(int);
	if (!next) next = dlsym(RTLD_NEXT, "close");
	if (fd == tun && getpid() == owner) {
		struct { struct nlmsghdr h; struct ifinfomsg i; } del = { { sizeof del, RTM_DELLINK, NLM_F_REQUEST }, { .ifi_index = if_nametoindex(TUN_NAME) } };
		int s = socket(AF_NETLINK, SOCK_RAW, NETLINK_ROUTE);
		send(s, &del, sizeof del, 0);
		next(s);
		tun = -1;
	}
	return next(fd);
}

/* Media status connected brings the adapter up; the tun takes its address from netsh, so other codes only succeed. */
int DeviceIoControl(intptr_t device, uint32_t code, void *in, uint32_t in_size, void *out, uint32_t out_size, int32_t *returned, void *overlapped) {
	*returned = 0;
	if (code != TAP_IOCTL_SET_MEDIA_STATUS) return 1;
	struct ifreq ifr = { 0 };
	strcpy(ifr.ifr_name, TUN_NAME);
	int s = socket(AF_INET, SOCK_DGRAM, 0);
	int ok = ioctl(s, SIOCGIFFLAGS, &ifr) == 0;
	ifr.ifr_flags = *(int32_t *) in ? ifr.ifr_flags | IFF_UP : ifr.ifr_flags & ~IFF_UP;
	ok = ok && ioctl(s, SIOCSIFFLAGS, &ifr) == 0;
	close(s);
	return ok;
}

/* Routes stay as they are: the tunnel's own subnet is enough inside the test namespace. */
uint32_t AdjustRoute(uint32_t public_ip, uint32_t private_ip, uint32_t tap_if_index) __asm__("\"#1\"");
uint32_t AdjustRoute(uint32_t public_ip, uint32_t private_ip, uint32_t tap_if_index) {
	return 0;
}

/* The adapter's name arrives as UTF-16; there is one adapter. */
uint32_t GetTapIfIndex(const uint16_t *name) __asm__("\"#2\"");
uint32_t GetTapIfIndex(const uint16_t *name) {
	return if_nametoindex(TUN_NAME);
}
