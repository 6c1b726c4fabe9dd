/*
 * Holds what a connector search produced: the found entries and a total count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SolraVio.Connector
{
    public class ConnectorResult
    {
        public object Entries;
        public int TotalNumber;
    }
}
