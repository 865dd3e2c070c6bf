/*
 * Describes one saved device: every new instance gets a random Id, text fields start empty, and
 * LastConnected starts null.
 */
using System;

namespace pc2.Models;

public class Device
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Port { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public DateTime? LastConnected { get; set; }
}
