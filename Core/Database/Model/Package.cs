/*
 * Single-row table of the package's client credentials, URLs, scope and service registry settings,
 * all required.
 */
using System.ComponentModel.DataAnnotations;

namespace Core.Database.Model;

public class Package
{
    /// <summary>
    /// Because every new instance targets key 1, saving a second package addresses the same row.
    /// </summary>
    [Key] public int Id { get; set; } = 1; // only 1 entry allowed -> set id to 1

    [Required] public string ClientId { get; set; }

    [Required] public string Secret { get; set; }

    [Required] public string FennoNoUrl { get; set; }

    [Required] public string Scope { get; set; }

    [Required] public string ServiceRegistryReference { get; set; }

    [Required] public string ServiceUrlPrefix { get; set; }
}
