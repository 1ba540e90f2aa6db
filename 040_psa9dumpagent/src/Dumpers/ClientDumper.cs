/*
 * Reads a client's name/value parameters from the cl_param table into a dictionary and turns them
 * into schema NameValueElement entries with Base64-encoded values, so the two public methods are
 * meant to be called in that order.
 */
using System;
using System.Collections.Generic;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa9dumpagent.Dumpers
{
    sealed internal class ClientDumper : Dumper
    {
        public ClientDumper(Psa9DumpAgent dumpAgent)
            :   base(dumpAgent)
        {
        }
        public Dictionary<string, string> getClientParams(string clientId)
        {
            Dictionary<string, string> clientParams = new Dictionary<string, string>();
            using (PSASQLRecordSet rsClientParams = Db.query("SELECT `param`, `val` FROM `cl_param` WHERE `cl_id` = ?", clientId))
            {
                while (rsClientParams.next())
                    clientParams[rsClientParams[0]] = rsClientParams[1];
            }
            return clientParams;
        }

        public List<NameValueElement> dumpClientParams(Dictionary<string, string> clientParams)
        {
            List<NameValueElement> cParams = new List<NameValueElement>();
            foreach (KeyValuePair<string, string> clientParam in clientParams)
                cParams.Add(new NameValueElement(clientParam.Key, Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(clientParam.Value)), null));
            return cParams;
        }
    }
}
