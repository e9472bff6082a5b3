/*
 * Plain data shapes for a grid-based command deck: a config holds its grid size, 4 rows by 8
 * columns by default, and a list of elements, each placed by row and column with an optional
 * label, command id and argument map.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace TelreLia.Core.Intercom;

public class CommDeckConfig
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    [Required]
    public required string Name { get; set; }
    public int Rows { get; set; } = 4;
    public int Columns { get; set; } = 8;
    public List<CommDeckElement> Elements { get; set; } = new();
}

public class CommDeckElement
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public int Row { get; set; }
    public int Column { get; set; }
    public string? Label { get; set; }
    public string? CommandId { get; set; }
    public Dictionary<string, object> Args { get; set; } = new();
}
