/*
 * Pairs an HttpWebRequest with an arbitrary extra object; both are null until assigned.
 */
using System.Net;

namespace CsUtility_ns
{
	public class ReqAndOtherObj
	{
		public HttpWebRequest m_req = null;
		public object m_otherObj = null;
	}
}
