/*
 * Response message that adds a return code (default zero) and info text (default empty).
 */
namespace CsUtility_ns
{
	public class MsgBaseRes : MsgBase
	{
		public int m_returnCode = 0;
		public string m_returnInfo = "";
	}
}
