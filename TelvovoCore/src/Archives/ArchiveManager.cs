/*
 * Declares an empty public class whose constructor does nothing and which holds no state.
 */
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telvovo.Core.Archives
{
    public class ArchiveManager
	{
        public ArchiveManager()
        {
        }
	}
}
