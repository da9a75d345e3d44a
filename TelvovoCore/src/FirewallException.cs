/*
 * Plain data holder that pairs an executable file name and a description with a list of ports.
 * Ports is null until it is set.
 */
using System.Collections.Generic;

namespace Telvovo.Core
{
    public class FirewallException
    {
        public string FileName
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        public List<int> Ports
        {
            get;
            set;
        }
    }
}
