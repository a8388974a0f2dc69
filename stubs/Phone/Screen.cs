// The phone's screen as the package stand-ins in this folder see it: what they show (the loading
// message) and what they ask the user (a file for the camera or the file picker). The phone's text
// screen fills these hooks; until it does, nothing is asked and every question is answered as
// cancelled.
using System;
using System.Threading.Tasks;

namespace Phone
{
    internal static class Screen
    {
        /// <summary>The loading message shown (UserDialogs.ShowLoading), null when none is.</summary>
        internal static volatile string Loading;

        /// <summary>
        /// Asks the user for a file, saying what it is for ("camera", "file"); the answer is the
        /// file's path, or null when the user cancels.
        /// </summary>
        internal static Func<string, Task<string>> AskFile = what => Task.FromResult<string>(null);
    }
}
