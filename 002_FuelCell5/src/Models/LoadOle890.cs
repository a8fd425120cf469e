/*
 * Creates the COM load server from a fixed class ID for inherited calls.
 */
using System;

namespace FuelCell5.Models;

public class LoadOle890 : Load890
{
    public LoadOle890()
    {
        Type type = Type.GetTypeFromCLSID(new Guid("CB6115E2-1265-11D2-A876-00AA002459E5"));
        ServerOle = (SAI890.Load)Activator.CreateInstance(type);
    }
}
