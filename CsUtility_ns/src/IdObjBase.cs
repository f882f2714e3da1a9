/*
 * Base class carrying a long id that only the class and its subclasses can assign.
 */
namespace CsUtility_ns
{
    /*
    * 使用方法:
    * 继承IdObjBase实现例如 
    * IdJiSaiMgr:IdObjBase 然后作为一个类使用
    */
    public class IdObjBase
    {
        public long att_objId
        {
            protected set;
            get;
        }
    }
}
