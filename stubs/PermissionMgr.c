/*
 * Stand-in for the native PermissionMgr.dll off Windows, built with gcc into libPermissionMgr.so,
 * which Mono loads for [DllImport("PermissionMgr.dll")] from beside the library. The path's group
 * stands in for the service account: SetServiceUserRWPermission grants it read and write (and
 * search, for a folder) on the path, and ValidateUserRPermission tells whether the path can be read.
 */
#include <string.h>
#include <pwd.h>
#include <unistd.h>
#include <sys/stat.h>

/* Copies the path owner's user name into *ownerName when it points at a buffer of nameBufLen bytes. */
static void CopyOwnerName(const struct stat *info, char **ownerName, int nameBufLen)
{
	struct passwd *owner;

	if (ownerName == NULL || *ownerName == NULL || nameBufLen <= 0 || (owner = getpwuid(info->st_uid)) == NULL)
		return;
	strncpy(*ownerName, owner->pw_name, nameBufLen - 1);
	(*ownerName)[nameBufLen - 1] = '\0';
}

int SetServiceUserRWPermission(const char *filePath, const char *serviceUsername, char **ownerName, int bufLen, int *errorOccurred)
{
	struct stat info;
	mode_t mode;

	(void)serviceUsername;
	if (stat(filePath, &info) != 0)
	{
		*errorOccurred = 1;
		return 0;
	}
	CopyOwnerName(&info, ownerName, bufLen);
	mode = info.st_mode | S_IRGRP | S_IWGRP;
	if (S_ISDIR(info.st_mode))
		mode |= S_IXGRP;
	*errorOccurred = chmod(filePath, mode & 07777) != 0;
	return !*errorOccurred;
}

int ValidateUserRPermission(const char *filePath, char **ownerName, int nameBufLen, int checkGuestUser, int *errorOccurred)
{
	struct stat info;

	if (stat(filePath, &info) != 0)
	{
		*errorOccurred = 1;
		return 0;
	}
	*errorOccurred = 0;
	CopyOwnerName(&info, ownerName, nameBufLen);
	if (access(filePath, R_OK) != 0)
		return 0;
	return !checkGuestUser || (info.st_mode & S_IROTH) != 0;
}
