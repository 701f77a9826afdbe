/*
 * Holds one live blacklist entry: a class-method name and whether that entry is on.
 */
using Newtonsoft.Json;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Mindscape.Elrolix.Agent.Common.Model;

public class LiveBlacklistConfiguration
{
    public string ClassMethodName { get; set; }

    public bool Enabled { get; set; }
}
