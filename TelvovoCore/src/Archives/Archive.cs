/*
 * Declares an empty internal class with only a parameterless constructor and no state.
 */
using System.IO.Compression;
using System.Web;

using Telvovo.Core;
using Telvovo.Core.Diagnostics;

namespace Telvovo.Core.Archives
{
    class Archive
    {
        public Archive()
        {
        }
    }
}
