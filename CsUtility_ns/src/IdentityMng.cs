/*
 * Hands out unique random ids from an inclusive range, 100001 to 999999 by default, through a
 * lazily created shared instance. gen draws until it finds an id not yet handed out and records
 * it, and pop returns an id to the pool. ShutdownInstance clears the record and drops the
 * instance, so the next GetInstance starts empty.
 */
using System;
using System.Collections.Generic;

namespace CsUtility_ns
{
    public class IdentityMng
    {
        private static IdentityMng sm_instance = null;
        public static IdentityMng GetInstance()
        {
            if (sm_instance == null)
            {
                sm_instance = new IdentityMng();
            }
            return sm_instance;
        }
        public static void ShutdownInstance()
        {
            if (sm_instance != null)
            {
                sm_instance.shutdown();
                sm_instance = null;
            }
        }
        private List<long> m_idList = new List<long>();
        protected long m_startid = 100001;
        protected long m_endid = 999999;
        protected IdentityMng()
        {

        }
        protected virtual void shutdown()
        {
            m_idList.Clear();
        }
        
        public bool isCanGen()
        {
            // The range holds m_endid - m_startid + 1 ids, 899999 by default; gen enforces the
            // same limit.
            return m_idList.Count < (m_endid - m_startid + 1);
        }
        public long gen()
        {
            // A single-id range, where start equals end, is also refused.
            if (m_startid >= m_endid)
            {
                throw new Exception("m_startid >= m_endid, is not accept");
            }
            if (m_idList.Count >= (m_endid - m_startid + 1))
            {
                throw new Exception("can not gen any more id");
            }
            Random rdm = new Random();
            long id = -1;
            while (true)
            {
                // Next excludes its upper bound, hence the +1, and the casts mean subclasses must
                // keep both bounds within int range. As the list fills, more draws are rejected,
                // and each rejection costs a linear Contains scan.
                id = rdm.Next((int)m_startid, (int)(m_endid + 1));
                if (m_idList.Contains(id) == false)
                {
                    break;
                }
                else
                {
                    continue;
                }
            }
            m_idList.Add(id);
            return id;
        }
        public void pop(long id)
        {
            if (isExist(id) == false)
            {
                throw new Exception("id is not gen of here");
            }
            m_idList.Remove(id);
        }
        public bool isExist(long id)
        {
            return m_idList.Contains(id);
        }
    }
}
