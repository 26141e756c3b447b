/*
 * Holds only the user's numeric id, which defaults to zero.
 */
namespace MelleVo.Proctoring.Models;

public class UserData
{
    public int Id { get; set; }
}
