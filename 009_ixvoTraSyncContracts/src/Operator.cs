#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace ixvoTra.Sync.Contracts
{
  /// <summary>
  ///
  /// use .proto for C# (until the *.cs files are regenerated)
  /// 
  /// for highlighting use build.bat (ixvoTra.Contracts/generated e.g.)
  /// 
  /// protoc -I ../../protoc/include -I . --csharp_out configurator_grpc.cs --grpc_out configurator_grpc.cs --plugin=protoc-gen-grpc="grpc_csharp_plugin.exe" configurator.proto
  /// 
  /// creates OperatorProtoClient.cs etc.
  /// comment out first lines for syntax highlight
  /// GrpcImplementationServer uses "Operator.OperatorBase"
  ///
  /// </summary>
  public static partial class Operator
  {
      /// <summary>
      /// The full service name goes into every call path as "/ixvotra.Operator/&lt;Method&gt;", so
      /// a client and a server only meet if both use exactly this string, including its lower case.
      /// </summary>
      static readonly string __ServiceName = "ixvotra.Operator";

      /// <summary>
      /// Each marshaller handles one message type and decodes it with that type's
      /// `Parser.ParseFrom`. This `BoolProto` marshaller is shared: six methods use it for the
      /// request and two use it for the response as well.
      /// </summary>
      static readonly grpc::Marshaller<ixvoTra.Sync.Contracts.BoolProto> __Marshaller_ixvoTra_Sync_Contracts_BoolProto = grpc::Marshallers.Create(__Helper_SerializeMessage, global::ixvoTra.Sync.Contracts.BoolProto.Parser.ParseFrom);
      static readonly grpc::Marshaller<ixvoTra.Sync.Contracts.ImportAppInfoResponseProto> __Marshaller_ixvoTra_Sync_Contracts_ImportAppInfoResponseProto = grpc::Marshallers.Create(__Helper_SerializeMessage, global::ixvoTra.Sync.Contracts.ImportAppInfoResponseProto.Parser.ParseFrom);
      static readonly grpc::Marshaller<ixvoTra.Sync.Contracts.ImportDataCharacteristicsRequestProto> __Marshaller_ixvoTra_Sync_Contracts_ImportDataCharacteristicsRequestProto = grpc::Marshallers.Create(__Helper_SerializeMessage, global::ixvoTra.Sync.Contracts.ImportDataCharacteristicsRequestProto.Parser.ParseFrom);
      static readonly grpc::Marshaller<ixvoTra.Sync.Contracts.ImportDataCharacteristicsResponseProto> __Marshaller_ixvoTra_Sync_Contracts_ImportDataCharacteristicsResponseProto = grpc::Marshallers.Create(__Helper_SerializeMessage, global::ixvoTra.Sync.Contracts.ImportDataCharacteristicsResponseProto.Parser.ParseFrom);
      static readonly grpc::Marshaller<ixvoTra.Sync.Contracts.ImportMapInfoProto> __Marshaller_ixvoTra_Sync_Contracts_ImportMapInfoProto = grpc::Marshallers.Create(__Helper_SerializeMessage, global::ixvoTra.Sync.Contracts.ImportMapInfoProto.Parser.ParseFrom);
      static readonly grpc::Marshaller<ixvoTra.Sync.Contracts.ImportMapInfoResponseProto> __Marshaller_ixvoTra_Sync_Contracts_ImportMapInfoResponseProto = grpc::Marshallers.Create(__Helper_SerializeMessage, global::ixvoTra.Sync.Contracts.ImportMapInfoResponseProto.Parser.ParseFrom);
      /// <summary>
      /// `ApplicationInfoProtoBase` and the `IEnumerableProtoApplicationInfoProtoBase` list form
      /// serve only as the request and response of `GetSupportedApplications`.
      /// </summary>
      static readonly grpc::Marshaller<ixvoTra.Sync.Contracts.ApplicationInfoProtoBase> __Marshaller_ixvoTra_Sync_Contracts_ApplicationInfoProtoBase = grpc::Marshallers.Create(__Helper_SerializeMessage, global::ixvoTra.Sync.Contracts.ApplicationInfoProtoBase.Parser.ParseFrom);
      static readonly grpc::Marshaller<ixvoTra.Sync.Contracts.IEnumerableProtoApplicationInfoProtoBase> __Marshaller_ixvoTra_Sync_Contracts_IEnumerableProtoApplicationInfoProtoBase = grpc::Marshallers.Create(__Helper_SerializeMessage, global::ixvoTra.Sync.Contracts.IEnumerableProtoApplicationInfoProtoBase.Parser.ParseFrom);
      static readonly grpc::Marshaller<ixvoTra.Sync.Contracts.GetFileVersionInfoResponseProto> __Marshaller_ixvoTra_Sync_Contracts_GetFileVersionInfoResponseProto = grpc::Marshallers.Create(__Helper_SerializeMessage, global::ixvoTra.Sync.Contracts.GetFileVersionInfoResponseProto.Parser.ParseFrom);
      static readonly grpc::Marshaller<ixvoTra.Sync.Contracts.GetMachineNameResponseProto> __Marshaller_ixvoTra_Sync_Contracts_GetMachineNameResponseProto = grpc::Marshallers.Create(__Helper_SerializeMessage, global::ixvoTra.Sync.Contracts.GetMachineNameResponseProto.Parser.ParseFrom);
      static readonly grpc::Marshaller<ixvoTra.Sync.Contracts.GetWindowsUserNamesResponseProto> __Marshaller_ixvoTra_Sync_Contracts_GetWindowsUserNamesResponseProto = grpc::Marshallers.Create(__Helper_SerializeMessage, global::ixvoTra.Sync.Contracts.GetWindowsUserNamesResponseProto.Parser.ParseFrom);

      /// <summary>
      /// Unary means exactly one request and one response per call. The name string becomes the
      /// last segment of the call path. The first marshaller must match the request type parameter
      /// and the second the response type, or messages decode as the wrong type.
      /// </summary>
      static readonly grpc::Method<global::ixvoTra.Sync.Contracts.BoolProto, global::ixvoTra.Sync.Contracts.ImportAppInfoResponseProto> __Method_ImportAppInfo = new grpc::Method<global::ixvoTra.Sync.Contracts.BoolProto, global::ixvoTra.Sync.Contracts.ImportAppInfoResponseProto>(
          grpc::MethodType.Unary,
          __ServiceName,
          "ImportAppInfo",
          __Marshaller_ixvoTra_Sync_Contracts_BoolProto,
          __Marshaller_ixvoTra_Sync_Contracts_ImportAppInfoResponseProto);

      /// <summary>
      /// Takes and returns its own dedicated request and response message types.
      /// </summary>
      static readonly grpc::Method<global::ixvoTra.Sync.Contracts.ImportDataCharacteristicsRequestProto, global::ixvoTra.Sync.Contracts.ImportDataCharacteristicsResponseProto> __Method_ImportDataCharacteristics = new grpc::Method<global::ixvoTra.Sync.Contracts.ImportDataCharacteristicsRequestProto, global::ixvoTra.Sync.Contracts.ImportDataCharacteristicsResponseProto>(
          grpc::MethodType.Unary,
          __ServiceName,
          "ImportDataCharacteristics",
          __Marshaller_ixvoTra_Sync_Contracts_ImportDataCharacteristicsRequestProto,
          __Marshaller_ixvoTra_Sync_Contracts_ImportDataCharacteristicsResponseProto);

      /// <summary>
      /// `ImportMapInfoProto` goes in and `ImportMapInfoResponseProto` comes back, each with its
      /// own marshaller.
      /// </summary>
      static readonly grpc::Method<global::ixvoTra.Sync.Contracts.ImportMapInfoProto, global::ixvoTra.Sync.Contracts.ImportMapInfoResponseProto> __Method_ImportMapInfo = new grpc::Method<global::ixvoTra.Sync.Contracts.ImportMapInfoProto, global::ixvoTra.Sync.Contracts.ImportMapInfoResponseProto>(
          grpc::MethodType.Unary,
          __ServiceName,
          "ImportMapInfo",
          __Marshaller_ixvoTra_Sync_Contracts_ImportMapInfoProto,
          __Marshaller_ixvoTra_Sync_Contracts_ImportMapInfoResponseProto);

      /// <summary>
      /// Sends one application-info message and gets back a list-style message of them.
      /// </summary>
      static readonly grpc::Method<global::ixvoTra.Sync.Contracts.ApplicationInfoProtoBase, global::ixvoTra.Sync.Contracts.IEnumerableProtoApplicationInfoProtoBase> __Method_GetSupportedApplications = new grpc::Method<global::ixvoTra.Sync.Contracts.ApplicationInfoProtoBase, global::ixvoTra.Sync.Contracts.IEnumerableProtoApplicationInfoProtoBase>(
          grpc::MethodType.Unary,
          __ServiceName,
          "GetSupportedApplications",
          __Marshaller_ixvoTra_Sync_Contracts_ApplicationInfoProtoBase,
          __Marshaller_ixvoTra_Sync_Contracts_IEnumerableProtoApplicationInfoProtoBase);

      /// <summary>
      /// Uses `BoolProto` both ways. Renaming the method string breaks calls between peers that
      /// still use the old name, even if the types are unchanged.
      /// </summary>
      static readonly grpc::Method<global::ixvoTra.Sync.Contracts.BoolProto, global::ixvoTra.Sync.Contracts.BoolProto> __Method_CreateEmptyUserMap = new grpc::Method<global::ixvoTra.Sync.Contracts.BoolProto, global::ixvoTra.Sync.Contracts.BoolProto>(
          grpc::MethodType.Unary,
          __ServiceName,
          "CreateEmptyUserMap",
          __Marshaller_ixvoTra_Sync_Contracts_BoolProto,
          __Marshaller_ixvoTra_Sync_Contracts_BoolProto);

      /// <summary>
      /// Has the same request and response types as `CreateEmptyUserMap`, so only the method name
      /// string tells the two apart on the wire.
      /// </summary>
      static readonly grpc::Method<global::ixvoTra.Sync.Contracts.BoolProto, global::ixvoTra.Sync.Contracts.BoolProto> __Method_CreateSampleMapperContext = new grpc::Method<global::ixvoTra.Sync.Contracts.BoolProto, global::ixvoTra.Sync.Contracts.BoolProto>(
          grpc::MethodType.Unary,
          __ServiceName,
          "CreateSampleMapperContext",
          __Marshaller_ixvoTra_Sync_Contracts_BoolProto,
          __Marshaller_ixvoTra_Sync_Contracts_BoolProto);

      /// <summary>
      /// Takes a `BoolProto` request and answers with a version-information message.
      /// </summary>
      static readonly grpc::Method<global::ixvoTra.Sync.Contracts.BoolProto, global::ixvoTra.Sync.Contracts.GetFileVersionInfoResponseProto> __Method_GetFileVersionInfo = new grpc::Method<global::ixvoTra.Sync.Contracts.BoolProto, global::ixvoTra.Sync.Contracts.GetFileVersionInfoResponseProto>(
          grpc::MethodType.Unary,
          __ServiceName,
          "GetFileVersionInfo",
          __Marshaller_ixvoTra_Sync_Contracts_BoolProto,
          __Marshaller_ixvoTra_Sync_Contracts_GetFileVersionInfoResponseProto);

      /// <summary>
      /// Takes a `BoolProto` request and answers with a machine-name message.
      /// </summary>
      static readonly grpc::Method<global::ixvoTra.Sync.Contracts.BoolProto, global::ixvoTra.Sync.Contracts.GetMachineNameResponseProto> __Method_GetMachineName = new grpc::Method<global::ixvoTra.Sync.Contracts.BoolProto, global::ixvoTra.Sync.Contracts.GetMachineNameResponseProto>(
          grpc::MethodType.Unary,
          __ServiceName,
          "GetMachineName",
          __Marshaller_ixvoTra_Sync_Contracts_BoolProto,
          __Marshaller_ixvoTra_Sync_Contracts_GetMachineNameResponseProto);

      /// <summary>
      /// Takes a `BoolProto` request and answers with a message of user names.
      /// </summary>
      static readonly grpc::Method<global::ixvoTra.Sync.Contracts.BoolProto, global::ixvoTra.Sync.Contracts.GetWindowsUserNamesResponseProto> __Method_GetWindowsUserNames = new grpc::Method<global::ixvoTra.Sync.Contracts.BoolProto, global::ixvoTra.Sync.Contracts.GetWindowsUserNamesResponseProto>(
          grpc::MethodType.Unary,
          __ServiceName,
          "GetWindowsUserNames",
          __Marshaller_ixvoTra_Sync_Contracts_BoolProto,
          __Marshaller_ixvoTra_Sync_Contracts_GetWindowsUserNamesResponseProto);

      /// <summary>Service descriptor</summary>
      public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
      {
        // Picks the first service of the shared file descriptor. The messages in this namespace
        // index into that same descriptor by position.
        get { return global::ixvoTra.Sync.Contracts.ConfiguratorReflection.Descriptor.Services[0]; }
      }
  }
}

#endregion
