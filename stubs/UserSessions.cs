// Stand-in for the Windows user sessions (Terminal Services), which do not exist on Linux: it tells how many
// user sessions are active and whether the active one is a remote session. This machine has one local
// session, and that is what it reports.
namespace ProcessRunner
{
    public static class UserSessions
    {
        public static int ActiveSessionCount = 1;
        public static bool IsActiveSessionRemote = false;
    }
}
