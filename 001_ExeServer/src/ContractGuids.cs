/*
 * Constant server identifiers: two GUID strings, a type library file name, and one parsed Guid.
 */
namespace ExeServer {
    internal sealed class ContractGuids
    {
        public const string ServerClass = "F497EB3E-0EC0-4986-9760-9FC35343ADA4";
        public const string ServerInterface = "C04F4AC7-A98B-4F1A-A442-464401901B3C"; 
        public const string TypeLibraryName = "Server.Contract.tlb";

        /// <summary>
        /// Parsed from ServerClass, so the string and Guid forms always match.
        /// </summary>
        public static readonly System.Guid ServerClassGuid = new System.Guid(ServerClass);
    }
}
