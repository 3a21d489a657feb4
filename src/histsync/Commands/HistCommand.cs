using System;

namespace ZalviLor.Commands
{
    /// <summary>
    /// a command of a package; a package's zalvilor_N.xml is a serialized command
    /// </summary>
    [Serializable]
    public abstract class HistCommand
    {
        public int Id { get; set; }

        public abstract bool Execute();
    }

    public static class PackageNameFormater
    {
        public static string Format(int id)
        {
            return "zalvilor_" + id;
        }
    }
}
