/*
 * Records a station's name, optional display name, online flag and last-seen time, which is set to
 * creation time in UTC.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace TelreLia.Core.Intercom;

public class Station
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    [Required]
    public required string Name { get; set; }
    public string? DisplayName { get; set; }
    public DateTime LastSeen { get; set; } = DateTime.UtcNow;
    public bool IsOnline { get; set; }
}
