/*
 * Plain record of a process's name, title, original and product names, path and hash; the middle
 * three default to empty, the rest to null.
 */
namespace MelleVo.Proctoring.Models;

public class SuspiciousProcess
{
    public string Name { get; set; }
    public string Title { get; set; }
    public string OriginalName { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Hash { get; set; }
}
