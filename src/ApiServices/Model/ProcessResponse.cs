/*
 * One forbidden-program entry returned by the unallowed-processes endpoint.
 */
namespace MelleVo.Proctoring.ApiServices.Model
{
	public class ProcessResponse
	{
        public int Id { get; set; }
        public string ProcessName { get; set; }
        public string SoftwareName { get; set; }
    }
}
