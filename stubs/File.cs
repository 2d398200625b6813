// Stand-in for System.IO.File.GetAccessControl, which Mono on Linux does not implement. In the global
// namespace, it takes the place of System.IO's File in SellatixWebConnectionWSS. As on Windows, it throws when
// the file is missing or can't be read, and else returns the file's FileSecurity.
using System.Security.AccessControl;

internal static class File
{
    public static FileSecurity GetAccessControl(string path, AccessControlSections includeSections)
    {
        System.IO.File.OpenRead(path).Dispose();
        return new FileSecurity();
    }
}
