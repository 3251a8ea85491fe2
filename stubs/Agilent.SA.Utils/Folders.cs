// Stand-in for the platform's file and save/recall helpers: the user's personal (documents) folder, where the
// engine writes its diagnostic dumps.
using System;

namespace Agilent.SA.Utils
{
    public static class FileUtils
    {
        public static string GetPersonalFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }
    }

    public static class SaveRecallHelper
    {
        public static string GetPersonalFolder(Environment.SpecialFolderOption option)
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.Personal, option);
        }
    }
}
