/*
 * Describes one forbidden program by name, active flag and numeric id; the constructor always
 * starts it as unauthorized.
 */
namespace MelleVo.Proctoring.Models;

public class ForbiddenProgram
{
    public ForbiddenProgram(string name, bool isActive, int id)
    {
        Name = name;
        IsAuthorized = false;
        IsActive = isActive;
        Id = id;
    }

    public string Name { get; set; }
    
    public bool IsAuthorized { get; set; }
    
    public bool IsActive { get; set; }
    
    public int Id { get; set; }
}
