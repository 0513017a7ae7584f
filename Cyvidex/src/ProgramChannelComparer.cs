/*
 * Orders ProgramChannel objects by their ShortName, for sorting through the non-generic IComparer.
 */
using System;
using System.Collections;
using log4net;
using System.Security.Cryptography;

namespace Cyvidex 
{
    public class ProgramChannelComparer : IComparer
    {
        
        int IComparer.Compare(Object Prog1, Object Prog2)
        {
            ProgramChannel progChannel1 = Prog1 as ProgramChannel;
            ProgramChannel progChannel2 = Prog2 as ProgramChannel;

            // String.Compare is case-sensitive and culture-sensitive.
            return String.Compare(progChannel1.ShortName, progChannel2.ShortName);
        }
    }
}
