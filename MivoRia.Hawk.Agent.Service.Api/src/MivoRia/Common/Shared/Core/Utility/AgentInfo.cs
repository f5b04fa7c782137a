using System;
using System.IO;

namespace MivoRia.Common.Shared.Core.Utility {
    /// <summary>
    /// The payload of an agent's client id: the machine it is for, how long a token made from it
    /// lives, and its salt and access control.
    /// </summary>
    public class AgentInfo : ICanConvToFromByteArray {
        public string MachineName { get; set; }
        public int Lifetime { get; set; }
        public byte[] Salt { get; set; }
        public ACL AccessControl { get; set; }

        public byte[] ToByteArray() {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream)) {
                writer.Write(Salt.Length);
                writer.Write(Salt);
                writer.Write(Lifetime);
                writer.Write((int)AccessControl);
                writer.Write(MachineName);
                writer.Flush();
                return stream.ToArray();
            }
        }

        public void FromByteArray(byte[] arr) {
            using (var reader = new BinaryReader(new MemoryStream(arr))) {
                Salt = reader.ReadBytes(reader.ReadInt32());
                Lifetime = reader.ReadInt32();
                AccessControl = (ACL)reader.ReadInt32();
                MachineName = reader.ReadString();
            }
        }
    }
}
