// Stand-in for the NT158 USB dongle library: it answers as a machine with no dongle plugged in.
// No call ever succeeds.
namespace NT.Net.App
{
    public static class NT158App
    {
        const long vmNoDongle = 1L;

        public static long NT158Find(string typeName, out long[] handles, ref long count)
        {
            handles = new long[8];
            count = 0L;
            return vmNoDongle;
        }

        public static long NT158Login(long handle, long pass, long id, long group, long prodId)
        {
            return vmNoDongle;
        }

        public static long NT158Led(long handle, long state)
        {
            return vmNoDongle;
        }

        public static long NT158ReadFile(long handle, long fileId, long offset, byte[] data)
        {
            return vmNoDongle;
        }

        public static long NT158TriDesDecrypt(long handle, byte[] data)
        {
            return vmNoDongle;
        }

        public static long NT158Logout(long handle)
        {
            return vmNoDongle;
        }
    }
}
