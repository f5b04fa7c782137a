/*
 * Describes types that round-trip through byte arrays and carry a salt, ACL flags and a lifetime;
 * the ACL flags combine, so Debug | TestMode is 3.
 */
using System;

namespace MivoRia.Common.Shared.Core.Utility {
    public interface ICanConvToFromByteArray {
        byte[] ToByteArray();
        void FromByteArray(byte[] arr);
        byte[] Salt { get; set; }
        ACL AccessControl { get; set; }
        int Lifetime { get; set; }
    }

    [Flags]
    public enum ACL {
        None = 0,
        Debug = 0x01,
        TestMode = 0x02
    }
}
