/*
 * Keeps IdObjBase objects in a dictionary keyed by a long id, with add, remove, lookup and
 * snapshot operations. These log and return false or null rather than throwing. The manager itself
 * derives from IdObjBase, so it can carry its own id and be stored in another manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CsUtility_ns
{
    /*
     * 使用方法:
     * 继承IdObjMngBase实现例如
     * class ColorObj:IdObjBase
     * class ColorObjMng : IdObjMngBase 然后作为一个类使用
     */
    public class IdObjMngBase : IdObjBase
    {
        /// <summary>
        /// The key given to addObj is independent of the object's att_objId. removeObj(IdObjBase)
        /// looks up att_objId, so it only finds objects stored under that same id.
        /// </summary>
        private Dictionary<long, IdObjBase> m_objDict = new Dictionary<long, IdObjBase>();
        public bool isHaveObj(long id)
        {
            return m_objDict.ContainsKey(id);
        }
        public bool isHaveObj(IdObjBase obj)
        {
            // Linear scan over the values, comparing with the objects' Equals.
            return m_objDict.Values.Contains(obj);
        }
        /// <summary>
        /// Duplicate ids and null objects are rejected before Add, leaving any existing entry
        /// untouched.
        /// </summary>
        public bool addObj(long id, IdObjBase obj)
        {
            if (isHaveObj(id))
            {
                ConsoleLog.LogWarning("IdObjMngBase.addObj() : id is exist in mng");
                return false;
            }
            if (obj == null)
            {
                ConsoleLog.LogWarning("IdObjMngBase.addObj() : obj == null");
                return false;
            }
            try
            {
                m_objDict.Add(id, obj);
            }
            catch
            {
                ConsoleLog.LogWarning("IdObjMngBase.addObj() : m_objDict.Add() -- failed");
                return false;
            }
            return true;
        }
        public bool removeObj(long id)
        {
            if (isHaveObj(id) == false)
            {
                ConsoleLog.LogWarning("IdObjMngBase.removeObj() : pid is not in mng");
                return false;
            }
            m_objDict.Remove(id);
            return true;
        }
        public bool removeObj(IdObjBase obj)
        {
            if (obj == null)
            {
                ConsoleLog.LogWarning("IdObjMngBase.removeObj() : obj == null");
                return false;
            }
            if (isHaveObj(obj.att_objId) == false)
            {
                ConsoleLog.LogWarning("IdObjMngBase.removeObj() : obj.att_objId is not in mng");
                return false;
            }
            m_objDict.Remove(obj.att_objId);
            return true;
        }
        public int getObjCount()
        {
            return m_objDict.Count;
        }
        public IdObjBase findObjById(long id)
        {
            if (isHaveObj(id) == false)
            {
                return null;
            }
            return m_objDict[id];
        }
        /// <summary>
        /// Both list getters return new lists, so callers can add or remove entries while iterating
        /// over them.
        /// </summary>
        public List<long> getKeyList()
        {
            return new List<long>(m_objDict.Keys);
        }
        public List<IdObjBase> getValueList()
        {
            return new List<IdObjBase>(m_objDict.Values);
        }
        public void clearObjDict()
        {
            m_objDict.Clear();
        }
    }
}
