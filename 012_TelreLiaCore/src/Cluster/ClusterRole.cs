/*
 * Defines ClusterRole, the eight roles a cluster node can report, with Standalone first so it is
 * the default value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TelreLia.Core.Timecode;

namespace TelreLia.Core.Cluster;

public enum ClusterRole
{
    Standalone,
    Leader,
    Member,
    Follower,
    Candidate,
    Observer,
    Master,
    Client
}
