#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace TelreLia.MediaNode.Protocol {

  /// <summary>Holder for reflection information generated from medianode.proto</summary>
  public static partial class MedianodeReflection {

    #region Descriptor
    /// <summary>File descriptor for medianode.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // This getter never returns null after type initialization succeeds, because the static
      // constructor runs before the first read and either assigns the field or throws.
      get { return descriptor; }
    }
    /// <summary>
    /// The descriptor is assigned exactly once, in the static constructor, and is not written
    /// anywhere else in this file. Callers can therefore treat it as fixed after the first access.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The static constructor runs once, on the first access to any static member, and the runtime
    /// guards it so it is not run twice across threads. Every message's Descriptor property goes
    /// through Descriptor here, so a failure in this constructor surfaces as a
    /// TypeInitializationException on the first use of any message in this file.
    /// </summary>
    static MedianodeReflection() {
      // The base64 text is the serialized FileDescriptorProto for the schema, split into chunks
      // and joined before decoding. Changing any chunk by hand corrupts the descriptor, and
      // FromGeneratedCode then throws inside the static constructor, so the type becomes unusable
      // for the rest of the process. The bytes and the type table below have to be regenerated
      // together from the same schema.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cg9tZWRpYW5vZGUucHJvdG8SE2Jwc2hvdy5tZWRpYW5vZGUudjEiDwoNU3Rh",
            "dHVzUmVxdWVzdCLEAgoMRW5naW5lU3RhdHVzEg8KB3ZlcnNpb24YASABKAkS",
            "EwoLaHR0cF9saXN0ZW4YAiABKAkSEwoLZ3JwY19saXN0ZW4YAyABKAkSEwoL",
            "aW5wdXRfc2xvdHMYBCABKAUSFAoMb3V0cHV0X3Nsb3RzGAUgASgFEjAKB3Nv",
            "dXJjZXMYBiADKAsyHy5icHNob3cubWVkaWFub2RlLnYxLlNsb3RTdGF0dXMS",
            "LgoFc2lua3MYByADKAsyHy5icHNob3cubWVkaWFub2RlLnYxLlNsb3RTdGF0",
            "dXMSMAoGcm91dGVzGAggAygLMiAuYnBzaG93Lm1lZGlhbm9kZS52MS5Sb3V0",
            "ZVN0YXR1cxI6CgtzaG93X3NlcnZlchgJIAEoCzIlLmJwc2hvdy5tZWRpYW5v",
            "ZGUudjEuU2hvd1NlcnZlclN0YXR1cyLOAQoLR3JhcGhDb25maWcSEwoLaW5w",
            "dXRfc2xvdHMYASABKAUSFAoMb3V0cHV0X3Nsb3RzGAIgASgFEjIKB3NvdXJj",
            "ZXMYAyADKAsyIS5icHNob3cubWVkaWFub2RlLnYxLlNvdXJjZUNvbmZpZxIu",
            "CgVzaW5rcxgEIAMoCzIfLmJwc2hvdy5tZWRpYW5vZGUudjEuU2lua0NvbmZp",
            "ZxIwCgZyb3V0ZXMYBSADKAsyIC5icHNob3cubWVkaWFub2RlLnYxLlJvdXRl",
            "Q29uZmlnIssECgxTb3VyY2VDb25maWcSCgoCaWQYASABKAkSDAoEa2luZBgC",
            "IAEoCRINCgVsYWJlbBgDIAEoCRIUCgxnZW5lcmF0b3JfaWQYBCABKAkSDQoF",
            "d2lkdGgYBSABKAUSDgoGaGVpZ2h0GAYgASgFEgsKA2ZwcxgHIAEoBRIUCgxw",
            "YXR0ZXJuX2tpbmQYCCABKAkSFAoMZnJlcXVlbmN5X2h6GAkgASgCEhEKCXJp",
            "bmdfcGF0aBgKIAEoCRILCgN1cmwYCyABKAkSDAoEbmFtZRgMIAEoCRITCgtk",
            "ZXZpY2VfbmFtZRgNIAEoCRIZChFtdWx0aWNhc3RfYWRkcmVzcxgOIAEoCRIM",
            "CgRwb3J0GA8gASgFEhAKCGNoYW5uZWxzGBAgASgFEhMKC3NhbXBsZV9yYXRl",
            "GBEgASgFEg4KBmxpc3RlbhgSIAEoCBIYCgtzY2FsZV92aWRlbxgTIAEoCEgA",
            "iAEBEhEKCXJvb21fbmFtZRgUIAEoCRIPCgdydGNfdXJsGBUgASgJEhEKCXJ0",
            "Y190b2tlbhgWIAEoCRIcChRzaG93c2VydmVyX3NvdXJjZV9pZBgXIAEoCRIQ",
            "CghpZGVudGl0eRgYIAEoCRIQCgh1c2VybmFtZRgZIAEoCRIQCghwYXNzd29y",
            "ZBgaIAEoCRIWCg5pbnRlcmFjdGl2ZV9pZBgbIAEoCRISCgpzdXJmYWNlX2lk",
            "GBwgASgJEhQKB2VuYWJsZWQYHSABKAhIAYgBAUIOCgxfc2NhbGVfdmlkZW9C",
            "CgoIX2VuYWJsZWQizgMKClNpbmtDb25maWcSCgoCaWQYASABKAkSDAoEa2lu",
            "ZBgCIAEoCRINCgVsYWJlbBgDIAEoCRIMCgRuYW1lGAQgASgJEg0KBXdpZHRo",
            "GAUgASgFEg4KBmhlaWdodBgGIAEoBRILCgNmcHMYByABKAUSCwoDdXJsGAgg",
            "ASgJEhMKC2RldmljZV9uYW1lGAkgASgJEhkKEW11bHRpY2FzdF9hZGRyZXNz",
            "GAogASgJEgwKBHBvcnQYCyABKAUSEAoIY2hhbm5lbHMYDCABKAUSEwoLc2Ft",
            "cGxlX3JhdGUYDSABKAUSDgoGbGlzdGVuGA4gASgIEg0KBWtleWVkGA8gASgI",
            "EhQKDGRpc3BsYXlfbmFtZRgQIAEoCRIQCghpZGVudGl0eRgRIAEoCRIVCghh",
            "dXRvX25kaRgSIAEoCEgAiAEBEhsKDnZpZGVvX2RlbGF5X21zGBMgASgFSAGI",
            "AQESGwoOYXVkaW9fZGVsYXlfbXMYFCABKAVIAogBARIUCgdlbmFibGVkGBUg",
            "ASgISAOIAQFCCwoJX2F1dG9fbmRpQhEKD192aWRlb19kZWxheV9tc0IRCg9f",
            "YXVkaW9fZGVsYXlfbXNCCgoIX2VuYWJsZWQiUAoLUm91dGVDb25maWcSEQoJ",
            "b3V0cHV0X2lkGAEgASgJEhYKDnZpZGVvX2lucHV0X2lkGAIgASgJEhYKDmF1",
            "ZGlvX2lucHV0X2lkGAMgASgJIhQKBlNsb3RJZBIKCgJpZBgBIAEoCSJ0CgpT",
            "bG90U3RhdHVzEgoKAmlkGAEgASgJEgwKBGtpbmQYAiABKAkSDQoFbGFiZWwY",
            "AyABKAkSDAoEb3BlbhgEIAEoCBINCgVlcnJvchgFIAEoCRIPCgdoYXNfcHR6",
            "GAYgASgIEg8KB2VuYWJsZWQYByABKAgiUAoLUm91dGVTdGF0dXMSEQoJb3V0",
            "cHV0X2lkGAEgASgJEhYKDnZpZGVvX2lucHV0X2lkGAIgASgJEhYKDmF1ZGlv",
            "X2lucHV0X2lkGAMgASgJIigKC0FwcGx5UmVzdWx0EgoKAm9rGAEgASgIEg0K",
            "BWVycm9yGAIgASgJIiEKDkluc3BlY3RSZXF1ZXN0Eg8KB3NpbmtfaWQYASAB",
            "KAkivwEKDUluc3BlY3RSZXN1bHQSDwoHc2lua19pZBgBIAEoCRIRCghoYXNf",
            "dmlkZW8YAiABKAgSFAoMZ2VuZXJhdG9yX2lkGAMgASgJEhQKDGZyYW1lX251",
            "bWJlchgEIAEoDRIRCgl1dGNfdGlja3MYBSABKAMSEQoJaGFzX2F1ZGlvGAYg",
            "ASgIEhUKDWF1ZGlvX3NhbXBsZXMYByABKAUSEgoKYXVkaW9fcGVhaxgIIAEo",
            "AhINCgVlcnJvchgJIAEoCSJRChBGcmFtZVJpbmdSZXF1ZXN0EhEKCXNvdXJj",
            "ZV9pZBgBIAEoCRINCgV3aWR0aBgCIAEoBRIOCgZoZWlnaHQYAyABKAUSCwoD",
            "ZnBzGAQgASgFIm4KDUZyYW1lUmluZ0luZm8SEQoJc291cmNlX2lkGAEgASgJ",
            "EgwKBHBhdGgYAiABKAkSFAoMaGVhZGVyX2J5dGVzGAMgASgFEhIKCnNsb3Rf",
            "Y291bnQYBCABKAUSEgoKc2xvdF9ieXRlcxgFIAEoBSIcCgtUaWNrUmVxdWVz",
            "dBINCgVjb3VudBgBIAEoBSIcCgpUaWNrUmVzdWx0Eg4KBnRpY2tlZBgBIAEo",
            "BSKJAQoYU2hvd1NlcnZlckNvbm5lY3RSZXF1ZXN0EhAKCGJhc2VfdXJsGAEg",
            "ASgJEhAKCHVzZXJuYW1lGAIgASgJEhAKCHBhc3N3b3JkGAMgASgJEg0KBXRv",
            "a2VuGAQgASgJEg8KB3J0Y191cmwYBSABKAkSFwoPZGlyZWN0X3J0Y191cmxz",
            "GAYgAygJIn8KEFNob3dTZXJ2ZXJTdGF0dXMSEQoJY29ubmVjdGVkGAEgASgI",
            "EhAKCGJhc2VfdXJsGAIgASgJEhAKCHVzZXJuYW1lGAMgASgJEg0KBWVycm9y",
            "GAQgASgJEg8KB3J0Y191cmwYBSABKAkSFAoMcmVjb25uZWN0aW5nGAYgASgI",
            "IqgBChBTaG93U2VydmVyU291cmNlEgoKAmlkGAEgASgJEgwKBGtpbmQYAiAB",
            "KAkSDAoEbmFtZRgDIAEoCRIRCglyb29tX25hbWUYBCABKAkSGAoQd2VicnRj",
            "X3NlcnZlcl9pZBgFIAEoCRIMCgRsaXZlGAYgASgIEg0KBW1lZGlhGAcgASgJ",
            "EhAKCGlkZW50aXR5GAggASgJEhAKCHN1Yl9raW5kGAkgASgJIl0KFFNob3dT",
            "ZXJ2ZXJTb3VyY2VMaXN0EjYKB3NvdXJjZXMYASADKAsyJS5icHNob3cubWVk",
            "aWFub2RlLnYxLlNob3dTZXJ2ZXJTb3VyY2USDQoFZXJyb3IYAiABKAkiVAoc",
            "U2hvd1NlcnZlckludGVyYWN0aXZlU3VyZmFjZRIKCgJpZBgBIAEoCRINCgVs",
            "YWJlbBgCIAEoCRILCgN1cmwYAyABKAkSDAoEcGF0aBgEIAEoCSKPAQoVU2hv",
            "d1NlcnZlckludGVyYWN0aXZlEhEKCXN5c3RlbV9pZBgBIAEoCRINCgV0aXRs",
            "ZRgCIAEoCRIPCgdydW5uaW5nGAMgASgIEkMKCGRpc3BsYXlzGAQgAygLMjEu",
            "YnBzaG93Lm1lZGlhbm9kZS52MS5TaG93U2VydmVySW50ZXJhY3RpdmVTdXJm",
            "YWNlImwKGVNob3dTZXJ2ZXJJbnRlcmFjdGl2ZUxpc3QSQAoMaW50ZXJhY3Rp",
            "dmVzGAEgAygLMiouYnBzaG93Lm1lZGlhbm9kZS52MS5TaG93U2VydmVySW50",
            "ZXJhY3RpdmUSDQoFZXJyb3IYAiABKAki8wIKE1dlYlJ0Y091dHB1dFJlcXVl",
            "c3QSCgoCaWQYASABKAkSDQoFbGFiZWwYAiABKAkSFAoMZGlzcGxheV9uYW1l",
            "GAMgASgJEg0KBWtleWVkGAQgASgIEhUKCGF1dG9fbmRpGAUgASgISACIAQES",
            "FgoOdmlkZW9faW5wdXRfaWQYBiABKAkSFgoOYXVkaW9faW5wdXRfaWQYByAB",
            "KAkSGwoOdmlkZW9fZGVsYXlfbXMYCCABKAVIAYgBARIbCg5hdWRpb19kZWxh",
            "eV9tcxgJIAEoBUgCiAEBEhIKBXdpZHRoGAogASgFSAOIAQESEwoGaGVpZ2h0",
            "GAsgASgFSASIAQESEAoDZnBzGAwgASgFSAWIAQESEAoIaWRlbnRpdHkYDSAB",
            "KAlCCwoJX2F1dG9fbmRpQhEKD192aWRlb19kZWxheV9tc0IRCg9fYXVkaW9f",
            "ZGVsYXlfbXNCCAoGX3dpZHRoQgkKB19oZWlnaHRCBgoEX2ZwcyIoChVMaXN0",
            "TmRpU291cmNlc1JlcXVlc3QSDwoHd2FpdF9tcxgBIAEoBSJnCg1OZGlTb3Vy",
            "Y2VMaXN0EjQKB3NvdXJjZXMYASADKAsyIy5icHNob3cubWVkaWFub2RlLnYx",
            "Lk5kaVNvdXJjZUVudHJ5EhEKCWF2YWlsYWJsZRgCIAEoCBINCgVlcnJvchgD",
            "IAEoCSIzCg5OZGlTb3VyY2VFbnRyeRIMCgRuYW1lGAEgASgJEhMKC3VybF9h",
            "ZGRyZXNzGAIgASgJIiwKGUxpc3RBaXJQbGF5RGV2aWNlc1JlcXVlc3QSDwoH",
            "d2FpdF9tcxgBIAEoBSJvChFBaXJQbGF5RGV2aWNlTGlzdBI4CgdkZXZpY2Vz",
            "GAEgAygLMicuYnBzaG93Lm1lZGlhbm9kZS52MS5BaXJQbGF5RGV2aWNlRW50",
            "cnkSEQoJYXZhaWxhYmxlGAIgASgIEg0KBWVycm9yGAMgASgJIngKEkFpclBs",
            "YXlEZXZpY2VFbnRyeRIMCgRuYW1lGAEgASgJEgwKBGhvc3QYAiABKAkSDAoE",
            "cG9ydBgDIAEoBRIPCgdzZXJ2aWNlGAQgASgJEg0KBWF1ZGlvGAUgASgIEhgK",
            "EHZpZGVvX2FkdmVydGlzZWQYBiABKAgiKQoWTGlzdENhc3REZXZpY2VzUmVx",
            "dWVzdBIPCgd3YWl0X21zGAEgASgFImkKDkNhc3REZXZpY2VMaXN0EjUKB2Rl",
            "dmljZXMYASADKAsyJC5icHNob3cubWVkaWFub2RlLnYxLkNhc3REZXZpY2VF",
            "bnRyeRIRCglhdmFpbGFibGUYAiABKAgSDQoFZXJyb3IYAyABKAkidAoPQ2Fz",
            "dERldmljZUVudHJ5EgwKBG5hbWUYASABKAkSDAoEaG9zdBgCIAEoCRIMCgRw",
            "b3J0GAMgASgFEgoKAmlkGAQgASgJEg0KBW1vZGVsGAUgASgJEg0KBWF1ZGlv",
            "GAYgASgIEg0KBXZpZGVvGAcgASgIIlsKClB0elJlcXVlc3QSEQoJc291cmNl",
            "X2lkGAEgASgJEgsKA3BhbhgCIAEoAhIMCgR0aWx0GAMgASgCEgwKBHpvb20Y",
            "BCABKAISEQoJdXNlX3NwZWVkGAUgASgIIjkKCVB0elJlc3VsdBIKCgJvaxgB",
            "IAEoCBIRCglzdXBwb3J0ZWQYAiABKAgSDQoFZXJyb3IYAyABKAkiEAoOQ2F0",
            "YWxvZ1JlcXVlc3QibwoJSW9DYXRhbG9nEjEKB3NvdXJjZXMYASADKAsyIC5i",
            "cHNob3cubWVkaWFub2RlLnYxLkNhdGFsb2dLaW5kEi8KBXNpbmtzGAIgAygL",
            "MiAuYnBzaG93Lm1lZGlhbm9kZS52MS5DYXRhbG9nS2luZCJsCgtDYXRhbG9n",
            "S2luZBIMCgRraW5kGAEgASgJEhEKCXBsYXRmb3JtcxgCIAEoCRIRCglhdmFp",
            "bGFibGUYAyABKAgSGgoSdW5hdmFpbGFibGVfcmVhc29uGAQgASgJEg0KBWxh",
            "YmVsGAUgASgJMogPChBNZWRpYU5vZGVDb250cm9sElIKCUdldFN0YXR1cxIi",
            "LmJwc2hvdy5tZWRpYW5vZGUudjEuU3RhdHVzUmVxdWVzdBohLmJwc2hvdy5t",
            "ZWRpYW5vZGUudjEuRW5naW5lU3RhdHVzElAKCkFwcGx5R3JhcGgSIC5icHNo",
            "b3cubWVkaWFub2RlLnYxLkdyYXBoQ29uZmlnGiAuYnBzaG93Lm1lZGlhbm9k",
            "ZS52MS5BcHBseVJlc3VsdBJSCgxVcHNlcnRTb3VyY2USIS5icHNob3cubWVk",
            "aWFub2RlLnYxLlNvdXJjZUNvbmZpZxofLmJwc2hvdy5tZWRpYW5vZGUudjEu",
            "U2xvdFN0YXR1cxJOCgpVcHNlcnRTaW5rEh8uYnBzaG93Lm1lZGlhbm9kZS52",
            "MS5TaW5rQ29uZmlnGh8uYnBzaG93Lm1lZGlhbm9kZS52MS5TbG90U3RhdHVz",
            "Ek4KCFNldFJvdXRlEiAuYnBzaG93Lm1lZGlhbm9kZS52MS5Sb3V0ZUNvbmZp",
            "ZxogLmJwc2hvdy5tZWRpYW5vZGUudjEuUm91dGVTdGF0dXMSSwoKUmVtb3Zl",
            "U2xvdBIbLmJwc2hvdy5tZWRpYW5vZGUudjEuU2xvdElkGiAuYnBzaG93Lm1l",
            "ZGlhbm9kZS52MS5BcHBseVJlc3VsdBJSCgdJbnNwZWN0EiMuYnBzaG93Lm1l",
            "ZGlhbm9kZS52MS5JbnNwZWN0UmVxdWVzdBoiLmJwc2hvdy5tZWRpYW5vZGUu",
            "djEuSW5zcGVjdFJlc3VsdBJaCg1PcGVuRnJhbWVSaW5nEiUuYnBzaG93Lm1l",
            "ZGlhbm9kZS52MS5GcmFtZVJpbmdSZXF1ZXN0GiIuYnBzaG93Lm1lZGlhbm9k",
            "ZS52MS5GcmFtZVJpbmdJbmZvEkkKBFRpY2sSIC5icHNob3cubWVkaWFub2Rl",
            "LnYxLlRpY2tSZXF1ZXN0Gh8uYnBzaG93Lm1lZGlhbm9kZS52MS5UaWNrUmVz",
            "dWx0EmAKDkxpc3ROZGlTb3VyY2VzEiouYnBzaG93Lm1lZGlhbm9kZS52MS5M",
            "aXN0TmRpU291cmNlc1JlcXVlc3QaIi5icHNob3cubWVkaWFub2RlLnYxLk5k",
            "aVNvdXJjZUxpc3QSbAoSTGlzdEFpclBsYXlEZXZpY2VzEi4uYnBzaG93Lm1l",
            "ZGlhbm9kZS52MS5MaXN0QWlyUGxheURldmljZXNSZXF1ZXN0GiYuYnBzaG93",
            "Lm1lZGlhbm9kZS52MS5BaXJQbGF5RGV2aWNlTGlzdBJjCg9MaXN0Q2FzdERl",
            "dmljZXMSKy5icHNob3cubWVkaWFub2RlLnYxLkxpc3RDYXN0RGV2aWNlc1Jl",
            "cXVlc3QaIy5icHNob3cubWVkaWFub2RlLnYxLkNhc3REZXZpY2VMaXN0Ek0K",
            "ClB0ekNvbnRyb2wSHy5icHNob3cubWVkaWFub2RlLnYxLlB0elJlcXVlc3Qa",
            "Hi5icHNob3cubWVkaWFub2RlLnYxLlB0elJlc3VsdBJRCgpHZXRDYXRhbG9n",
            "EiMuYnBzaG93Lm1lZGlhbm9kZS52MS5DYXRhbG9nUmVxdWVzdBoeLmJwc2hv",
            "dy5tZWRpYW5vZGUudjEuSW9DYXRhbG9nEmkKEUNvbm5lY3RTaG93U2VydmVy",
            "Ei0uYnBzaG93Lm1lZGlhbm9kZS52MS5TaG93U2VydmVyQ29ubmVjdFJlcXVl",
            "c3QaJS5icHNob3cubWVkaWFub2RlLnYxLlNob3dTZXJ2ZXJTdGF0dXMSYQoU",
            "RGlzY29ubmVjdFNob3dTZXJ2ZXISIi5icHNob3cubWVkaWFub2RlLnYxLlN0",
            "YXR1c1JlcXVlc3QaJS5icHNob3cubWVkaWFub2RlLnYxLlNob3dTZXJ2ZXJT",
            "dGF0dXMSYAoTR2V0U2hvd1NlcnZlclN0YXR1cxIiLmJwc2hvdy5tZWRpYW5v",
            "ZGUudjEuU3RhdHVzUmVxdWVzdBolLmJwc2hvdy5tZWRpYW5vZGUudjEuU2hv",
            "d1NlcnZlclN0YXR1cxJmChVMaXN0U2hvd1NlcnZlclNvdXJjZXMSIi5icHNo",
            "b3cubWVkaWFub2RlLnYxLlN0YXR1c1JlcXVlc3QaKS5icHNob3cubWVkaWFu",
            "b2RlLnYxLlNob3dTZXJ2ZXJTb3VyY2VMaXN0EnAKGkxpc3RTaG93U2VydmVy",
            "SW50ZXJhY3RpdmVzEiIuYnBzaG93Lm1lZGlhbm9kZS52MS5TdGF0dXNSZXF1",
            "ZXN0Gi4uYnBzaG93Lm1lZGlhbm9kZS52MS5TaG93U2VydmVySW50ZXJhY3Rp",
            "dmVMaXN0El4KEVN0YXJ0V2ViUnRjT3V0cHV0EiguYnBzaG93Lm1lZGlhbm9k",
            "ZS52MS5XZWJSdGNPdXRwdXRSZXF1ZXN0Gh8uYnBzaG93Lm1lZGlhbm9kZS52",
            "MS5TbG90U3RhdHVzElEKEFN0b3BXZWJSdGNPdXRwdXQSGy5icHNob3cubWVk",
            "aWFub2RlLnYxLlNsb3RJZBogLmJwc2hvdy5tZWRpYW5vZGUudjEuQXBwbHlS",
            "ZXN1bHRCIqoCH0JQU2hvd1NlcnZlci5NZWRpYU5vZGUuUHJvdG9jb2xiBnBy",
            "b3RvMw=="));
      // The order of the GeneratedClrTypeInfo entries must match the order of the message types in
      // the descriptor bytes, because the runtime pairs them by position; inserting, removing or
      // reordering an entry binds a CLR type to the wrong message. Each property-name array must
      // likewise list the fields in declaration order, so "Version" through "ShowServer" line up
      // with the nine fields of EngineStatus.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.StatusRequest), global::TelreLia.MediaNode.Protocol.StatusRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.EngineStatus), global::TelreLia.MediaNode.Protocol.EngineStatus.Parser, new[]{ "Version", "HttpListen", "GrpcListen", "InputSlots", "OutputSlots", "Sources", "Sinks", "Routes", "ShowServer" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.GraphConfig), global::TelreLia.MediaNode.Protocol.GraphConfig.Parser, new[]{ "InputSlots", "OutputSlots", "Sources", "Sinks", "Routes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.SourceConfig), global::TelreLia.MediaNode.Protocol.SourceConfig.Parser, new[]{ "Id", "Kind", "Label", "GeneratorId", "Width", "Height", "Fps", "PatternKind", "FrequencyHz", "RingPath", "Url", "Name", "DeviceName", "MulticastAddress", "Port", "Channels", "SampleRate", "Listen", "ScaleVideo", "RoomName", "RtcUrl", "RtcToken", "ShowserverSourceId", "Identity", "Username", "Password", "InteractiveId", "SurfaceId", "Enabled" }, new[]{ "ScaleVideo", "Enabled" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.SinkConfig), global::TelreLia.MediaNode.Protocol.SinkConfig.Parser, new[]{ "Id", "Kind", "Label", "Name", "Width", "Height", "Fps", "Url", "DeviceName", "MulticastAddress", "Port", "Channels", "SampleRate", "Listen", "Keyed", "DisplayName", "Identity", "AutoNdi", "VideoDelayMs", "AudioDelayMs", "Enabled" }, new[]{ "AutoNdi", "VideoDelayMs", "AudioDelayMs", "Enabled" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.RouteConfig), global::TelreLia.MediaNode.Protocol.RouteConfig.Parser, new[]{ "OutputId", "VideoInputId", "AudioInputId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.SlotId), global::TelreLia.MediaNode.Protocol.SlotId.Parser, new[]{ "Id" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.SlotStatus), global::TelreLia.MediaNode.Protocol.SlotStatus.Parser, new[]{ "Id", "Kind", "Label", "Open", "Error", "HasPtz", "Enabled" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.RouteStatus), global::TelreLia.MediaNode.Protocol.RouteStatus.Parser, new[]{ "OutputId", "VideoInputId", "AudioInputId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.ApplyResult), global::TelreLia.MediaNode.Protocol.ApplyResult.Parser, new[]{ "Ok", "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.InspectRequest), global::TelreLia.MediaNode.Protocol.InspectRequest.Parser, new[]{ "SinkId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.InspectResult), global::TelreLia.MediaNode.Protocol.InspectResult.Parser, new[]{ "SinkId", "HasVideo", "GeneratorId", "FrameNumber", "UtcTicks", "HasAudio", "AudioSamples", "AudioPeak", "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.FrameRingRequest), global::TelreLia.MediaNode.Protocol.FrameRingRequest.Parser, new[]{ "SourceId", "Width", "Height", "Fps" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.FrameRingInfo), global::TelreLia.MediaNode.Protocol.FrameRingInfo.Parser, new[]{ "SourceId", "Path", "HeaderBytes", "SlotCount", "SlotBytes" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.TickRequest), global::TelreLia.MediaNode.Protocol.TickRequest.Parser, new[]{ "Count" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.TickResult), global::TelreLia.MediaNode.Protocol.TickResult.Parser, new[]{ "Ticked" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.ShowServerConnectRequest), global::TelreLia.MediaNode.Protocol.ShowServerConnectRequest.Parser, new[]{ "BaseUrl", "Username", "Password", "Token", "RtcUrl", "DirectRtcUrls" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.ShowServerStatus), global::TelreLia.MediaNode.Protocol.ShowServerStatus.Parser, new[]{ "Connected", "BaseUrl", "Username", "Error", "RtcUrl", "Reconnecting" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.ShowServerSource), global::TelreLia.MediaNode.Protocol.ShowServerSource.Parser, new[]{ "Id", "Kind", "Name", "RoomName", "WebrtcServerId", "Live", "Media", "Identity", "SubKind" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.ShowServerSourceList), global::TelreLia.MediaNode.Protocol.ShowServerSourceList.Parser, new[]{ "Sources", "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.ShowServerInteractiveSurface), global::TelreLia.MediaNode.Protocol.ShowServerInteractiveSurface.Parser, new[]{ "Id", "Label", "Url", "Path" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.ShowServerInteractive), global::TelreLia.MediaNode.Protocol.ShowServerInteractive.Parser, new[]{ "SystemId", "Title", "Running", "Displays" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.ShowServerInteractiveList), global::TelreLia.MediaNode.Protocol.ShowServerInteractiveList.Parser, new[]{ "Interactives", "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.WebRtcOutputRequest), global::TelreLia.MediaNode.Protocol.WebRtcOutputRequest.Parser, new[]{ "Id", "Label", "DisplayName", "Keyed", "AutoNdi", "VideoInputId", "AudioInputId", "VideoDelayMs", "AudioDelayMs", "Width", "Height", "Fps", "Identity" }, new[]{ "AutoNdi", "VideoDelayMs", "AudioDelayMs", "Width", "Height", "Fps" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.ListNdiSourcesRequest), global::TelreLia.MediaNode.Protocol.ListNdiSourcesRequest.Parser, new[]{ "WaitMs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.NdiSourceList), global::TelreLia.MediaNode.Protocol.NdiSourceList.Parser, new[]{ "Sources", "Available", "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.NdiSourceEntry), global::TelreLia.MediaNode.Protocol.NdiSourceEntry.Parser, new[]{ "Name", "UrlAddress" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.ListAirPlayDevicesRequest), global::TelreLia.MediaNode.Protocol.ListAirPlayDevicesRequest.Parser, new[]{ "WaitMs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.AirPlayDeviceList), global::TelreLia.MediaNode.Protocol.AirPlayDeviceList.Parser, new[]{ "Devices", "Available", "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.AirPlayDeviceEntry), global::TelreLia.MediaNode.Protocol.AirPlayDeviceEntry.Parser, new[]{ "Name", "Host", "Port", "Service", "Audio", "VideoAdvertised" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.ListCastDevicesRequest), global::TelreLia.MediaNode.Protocol.ListCastDevicesRequest.Parser, new[]{ "WaitMs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.CastDeviceList), global::TelreLia.MediaNode.Protocol.CastDeviceList.Parser, new[]{ "Devices", "Available", "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.CastDeviceEntry), global::TelreLia.MediaNode.Protocol.CastDeviceEntry.Parser, new[]{ "Name", "Host", "Port", "Id", "Model", "Audio", "Video" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.PtzRequest), global::TelreLia.MediaNode.Protocol.PtzRequest.Parser, new[]{ "SourceId", "Pan", "Tilt", "Zoom", "UseSpeed" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.PtzResult), global::TelreLia.MediaNode.Protocol.PtzResult.Parser, new[]{ "Ok", "Supported", "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.CatalogRequest), global::TelreLia.MediaNode.Protocol.CatalogRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.IoCatalog), global::TelreLia.MediaNode.Protocol.IoCatalog.Parser, new[]{ "Sources", "Sinks" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::TelreLia.MediaNode.Protocol.CatalogKind), global::TelreLia.MediaNode.Protocol.CatalogKind.Parser, new[]{ "Kind", "Platforms", "Available", "UnavailableReason", "Label" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
