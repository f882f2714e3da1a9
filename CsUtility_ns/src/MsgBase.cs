/*
 * Base message that carries an integer type id, which is zero unless a subclass or caller sets it.
 */
namespace CsUtility_ns
{
	public class MsgBase
	{
		public int m_typeid = 0;
	}
}
