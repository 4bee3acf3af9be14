// Stand-in for the service base of the utilities library, which no registry serves. See README.md.
using System;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    /// <summary>
    ///     Base of a service managed on a node.
    /// </summary>
    public abstract class ManagedServiceBase
    {
        /// <summary>
        ///     Name of this node: the SKYLINE_NODE_NAME environment variable, else the machine name.
        /// </summary>
        public static string NodeName
        {
            get { return Environment.GetEnvironmentVariable("SKYLINE_NODE_NAME") ?? Environment.MachineName; }
        }
    }
}
