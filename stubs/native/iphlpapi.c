/* Stand-in for the Windows library iphlpapi.dll: GetExtendedTcpTable for IPv4 (family 2) listeners
   with their owning process (table class 3), read from /proc/net/tcp, each socket's PID found
   through the /proc/<pid>/fd links. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static uint32_t owner(unsigned long inode) {
    char wanted[64], path[300], link[64];
    snprintf(wanted, sizeof wanted, "socket:[%lu]", inode);
    uint32_t pid = 0;
    DIR *procs = opendir("/proc");
    for (struct dirent *proc; !pid && procs && (proc = readdir(procs));) {
        if (proc->d_name[0] < '1' || proc->d_name[0] > '9') continue;
        snprintf(path, sizeof path, "/proc/%s/fd", proc->d_name);
        DIR *fds = opendir(path);
        for (struct dirent *fd; !pid && fds && (fd = readdir(fds));) {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", proc->d_name, fd->d_name);
            ssize_t length = readlink(path, link, sizeof link - 1);
            if (length <= 0) continue;
            link[length] = 0;
            if (!strcmp(link, wanted)) pid = (uint32_t)atoi(proc->d_name);
        }
        if (fds) closedir(fds);
    }
    if (procs) closedir(procs);
    return pid;
}

/* Rows are state, local address, local port, remote address, remote port and PID, 4 bytes each;
   addresses and ports in network byte order. */
uint32_t GetExtendedTcpTable(void *table, int32_t *size, int32_t sorted, int32_t family,
    int32_t tableClass, uint32_t reserved) {
    if (family != 2 || tableClass != 3) return 87;
    FILE *file = fopen("/proc/net/tcp", "r");
    if (!file) return 1;
    char line[512];
    uint32_t count = 0, capacity = 0, (*rows)[6] = NULL;
    unsigned long inode;
    unsigned local, localPort, remote, remotePort, state;
    fgets(line, sizeof line, file);
    while (fgets(line, sizeof line, file)) {
        if (sscanf(line, "%*d: %x:%x %x:%x %x %*x:%*x %*x:%*x %*x %*u %*u %lu", &local, &localPort,
                &remote, &remotePort, &state, &inode) != 6 || state != 0x0A) continue;
        if (count == capacity) rows = realloc(rows, (capacity = capacity * 2 + 8) * sizeof *rows);
        uint32_t *row = rows[count++];
        row[0] = 2;
        row[1] = local;
        row[2] = (localPort >> 8 | localPort << 8) & 0xFFFF;
        row[3] = remote;
        row[4] = (remotePort >> 8 | remotePort << 8) & 0xFFFF;
        row[5] = (uint32_t)inode;
    }
    fclose(file);
    int32_t needed = 4 + 24 * (int32_t)count;
    uint32_t result = 0x7A;
    if (table && *size >= needed) {
        for (uint32_t i = 0; i < count; i++) rows[i][5] = owner(rows[i][5]);
        memcpy(table, &count, 4);
        if (count) memcpy((char *)table + 4, rows, 24 * count);
        result = 0;
    }
    *size = needed;
    free(rows);
    return result;
}
