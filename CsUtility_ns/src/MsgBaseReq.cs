/*
 * Request message type that adds no fields to MsgBase's type id.
 */
namespace CsUtility_ns
{
	public class MsgBaseReq : MsgBase
	{
	}
}
