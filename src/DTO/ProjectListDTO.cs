/*
 * Pairs a total count with a list of Product items.
 */
using ObveRa.Common.Models;

namespace ObveRa.Common.DTO;


public class ProjectListDTO
{
    public int totalCount { get; set; }
    public List<Product> products { get; set; }
}
