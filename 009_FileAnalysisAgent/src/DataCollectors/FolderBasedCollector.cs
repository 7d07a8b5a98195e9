/*
 * Declares a public collector that derives from DefaultCollector, has only a parameterless
 * constructor, and adds no behavior of its own.
 */
using FileAnalysisAgent.Common;
using FileAnalysisAgent.Constants;
using FileAnalysisAgent.Log;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using Utility;
using Constants;
using FileAnalysisAgent.DataCollectors.Criteria;

namespace FileAnalysisAgent.DataCollectors
{
    public class FolderBasedCollector: DefaultCollector
    {

        public FolderBasedCollector() {}


    }
}
