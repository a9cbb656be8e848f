/*
 * Generic reply envelope: result text and task id around a typed payload.
 */
namespace LorroNo.Pages
{
	public class RespMessage<T>
	{
		public string Result { get; set; }
		public string TaskId { get; set; }
		public T Data { get; set; }
	}
}
