#nullable disable
#pragma warning disable 612,618
#pragma warning disable 649
#pragma warning disable 169
#pragma warning disable 8669
namespace ixvoTra.Sync.ApplicationRefitInternalGenerated
{
    #pragma warning disable
    [global::System.AttributeUsageAttribute(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Constructor | global::System.AttributeTargets.Method | global::System.AttributeTargets.Property | global::System.AttributeTargets.Field | global::System.AttributeTargets.Event | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class PreserveAttribute : global::System.Attribute
    {
        /// <inheritdoc/>
        public PreserveAttribute()
        {
        }
    
        /// <summary>
        /// Preserve all if <see langword="true" />.
        /// </summary>
        public bool AllMembers;
        
        /// <summary>
        /// Preserve conditional.
        /// </summary>
        public bool Conditional;
    }
}
namespace Refit.Implementation
{
    #pragma warning disable
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.Reflection.Obfuscation(Exclude=true)]
    [global::ixvoTra.Sync.ApplicationRefitInternalGenerated.Preserve]
    internal static class Generated
    {
        [global::System.Runtime.CompilerServices.ModuleInitializerAttribute]
        [global::System.Diagnostics.CodeAnalysis.DynamicDependency(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.All, typeof(global::Refit.Implementation.Generated))]
        public static void Initialize()
        {
            global::Refit.RestService.RegisterGeneratedFactory(typeof(global::ixvoTra.Sync.Application.HttpClients.IFetchClient), (client, requestBuilder) => new ixvoTraSyncApplicationHttpClientsIFetchClient(client, requestBuilder));
            global::Refit.RestService.RegisterGeneratedFactory(typeof(global::ixvoTra.Sync.Application.HttpClients.IGraphClient), (client, requestBuilder) => new ixvoTraSyncApplicationHttpClientsIGraphClient(client, requestBuilder));
        }
        
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.Reflection.Obfuscation(Exclude=true)]
        [global::ixvoTra.Sync.ApplicationRefitInternalGenerated.Preserve]
        private class ixvoTraSyncApplicationHttpClientsIFetchClient
            : global::ixvoTra.Sync.Application.HttpClients.IFetchClient
        {
            private readonly IRequestBuilder requestBuilder;
            public ixvoTraSyncApplicationHttpClientsIFetchClient(global::System.Net.Http.HttpClient client, IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }
            
            /// <inheritdoc />
            public global::System.Net.Http.HttpClient Client { get; }
            
            
            private static readonly global::System.Type[] ____typeParameters = new global::System.Type[]{typeof(global::ixvoTra.Sync.Application.HttpClients.Models.GetListInput), typeof(global::System.Threading.CancellationToken)};
            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyCollection<global::ixvoTra.Sync.Domain.HttpClients.Models.StorageDto>> GetStorages(global::ixvoTra.Sync.Application.HttpClients.Models.GetListInput getListInput, global::System.Threading.CancellationToken cancellationToken)
            {
                var arguments = new object[]{getListInput, cancellationToken};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetStorages", ____typeParameters);
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyCollection<global::ixvoTra.Sync.Domain.HttpClients.Models.StorageDto>>)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            private static readonly global::System.Type[] ____typeParameters0 = new global::System.Type[]{typeof(global::System.Threading.CancellationToken)};
            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Domain.HttpClients.Models.UserProfile> GetUserProfile(global::System.Threading.CancellationToken cancellationToken)
            {
                var arguments = new object[]{cancellationToken};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetUserProfile", ____typeParameters0);
                return await ((global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Domain.HttpClients.Models.UserProfile>)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            private static readonly global::System.Type[] ____typeParameters1 = new global::System.Type[]{typeof(global::ixvoTra.Sync.Domain.HttpClients.Models.CreateFileSystemStorageInput)};
            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Domain.HttpClients.Models.StorageDto> CreateFileSystemStorage(global::ixvoTra.Sync.Domain.HttpClients.Models.CreateFileSystemStorageInput input)
            {
                var arguments = new object[]{input};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("CreateFileSystemStorage", ____typeParameters1);
                return await ((global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Domain.HttpClients.Models.StorageDto>)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            private static readonly global::System.Type[] ____typeParameters2 = new global::System.Type[]{typeof(global::System.Guid)};
            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::Refit.IApiResponse> DeleteStorage(global::System.Guid id)
            {
                var arguments = new object[]{id};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("DeleteStorage", ____typeParameters2);
                return await ((global::System.Threading.Tasks.Task<global::Refit.IApiResponse>)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Domain.HttpClients.Models.SavedMessageAggregateDto> GetSavedMessages()
            {
                var arguments = global::System.Array.Empty<object>();
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetSavedMessages", global::System.Array.Empty<global::System.Type>());
                return await ((global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Domain.HttpClients.Models.SavedMessageAggregateDto>)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Domain.HttpClients.Models.ListResultDto<global::ixvoTra.Sync.Domain.HttpClients.Models.SavedAttachmentDto>> GetSavedAttachments()
            {
                var arguments = global::System.Array.Empty<object>();
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetSavedAttachments", global::System.Array.Empty<global::System.Type>());
                return await ((global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Domain.HttpClients.Models.ListResultDto<global::ixvoTra.Sync.Domain.HttpClients.Models.SavedAttachmentDto>>)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            private static readonly global::System.Type[] ____typeParameters3 = new global::System.Type[]{typeof(global::System.Guid)};
            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task CompleteDownloadAttachment(global::System.Guid id)
            {
                var arguments = new object[]{id};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("CompleteDownloadAttachment", ____typeParameters3);
                await ((global::System.Threading.Tasks.Task)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            private static readonly global::System.Type[] ____typeParameters4 = new global::System.Type[]{typeof(global::ixvoTra.Sync.Application.HttpClients.Models.CompleteDownloadMessageInput)};
            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task CompleteDownloadMessage(global::ixvoTra.Sync.Application.HttpClients.Models.CompleteDownloadMessageInput completeDownloadMessageInput)
            {
                var arguments = new object[]{completeDownloadMessageInput};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("CompleteDownloadMessage", ____typeParameters4);
                await ((global::System.Threading.Tasks.Task)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            private static readonly global::System.Type[] ____typeParameters5 = new global::System.Type[]{typeof(global::System.Guid)};
            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task PublishStorage(global::System.Guid storageId)
            {
                var arguments = new object[]{storageId};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("PublishStorage", ____typeParameters5);
                await ((global::System.Threading.Tasks.Task)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            private static readonly global::System.Type[] ____typeParameters6 = new global::System.Type[]{typeof(global::System.Guid)};
            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task UnpublishStorage(global::System.Guid storageId)
            {
                var arguments = new object[]{storageId};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("UnpublishStorage", ____typeParameters6);
                await ((global::System.Threading.Tasks.Task)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Application.HttpClients.Models.UserOptionsDto> GetUserOptions()
            {
                var arguments = global::System.Array.Empty<object>();
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetUserOptions", global::System.Array.Empty<global::System.Type>());
                return await ((global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Application.HttpClients.Models.UserOptionsDto>)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            private static readonly global::System.Type[] ____typeParameters7 = new global::System.Type[]{typeof(global::System.Guid)};
            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<string>> GetCloudStorageFolderPathsOptionByStorageId(global::System.Guid storageId)
            {
                var arguments = new object[]{storageId};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetCloudStorageFolderPathsOptionByStorageId", ____typeParameters7);
                return await ((global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<string>>)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            private static readonly global::System.Type[] ____typeParameters8 = new global::System.Type[]{typeof(global::ixvoTra.Sync.Domain.HttpClients.Models.UpdateStorageDto)};
            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Domain.HttpClients.Models.ResultDto<global::ixvoTra.Sync.Domain.HttpClients.Models.StorageDto>> UpdateStorage(global::ixvoTra.Sync.Domain.HttpClients.Models.UpdateStorageDto dto)
            {
                var arguments = new object[]{dto};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("UpdateStorage", ____typeParameters8);
                return await ((global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Domain.HttpClients.Models.ResultDto<global::ixvoTra.Sync.Domain.HttpClients.Models.StorageDto>>)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            private static readonly global::System.Type[] ____typeParameters9 = new global::System.Type[]{typeof(global::System.Guid)};
            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<string> global::ixvoTra.Sync.Shared.HttpClients.IFetchSharedClient.GetTokenByStorageId(global::System.Guid storageId)
            {
                var arguments = new object[]{storageId};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetTokenByStorageId", ____typeParameters9);
                return await ((global::System.Threading.Tasks.Task<string>)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            private static readonly global::System.Type[] ____typeParameters10 = new global::System.Type[]{typeof(global::ixvoTra.Sync.Shared.AccountIntegrations.AccountIntegrationType)};
            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<string> global::ixvoTra.Sync.Shared.HttpClients.IFetchSharedClient.GetTokenByIntegrationType(global::ixvoTra.Sync.Shared.AccountIntegrations.AccountIntegrationType integrationType)
            {
                var arguments = new object[]{integrationType};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetTokenByIntegrationType", ____typeParameters10);
                return await ((global::System.Threading.Tasks.Task<string>)______func(Client, arguments)).ConfigureAwait(false);
            }
        }
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.Reflection.Obfuscation(Exclude=true)]
        [global::ixvoTra.Sync.ApplicationRefitInternalGenerated.Preserve]
        private class ixvoTraSyncApplicationHttpClientsIGraphClient
            : global::ixvoTra.Sync.Application.HttpClients.IGraphClient
        {
            private readonly IRequestBuilder requestBuilder;
            public ixvoTraSyncApplicationHttpClientsIGraphClient(global::System.Net.Http.HttpClient client, IRequestBuilder requestBuilder)
            {
                Client = client;
                this.requestBuilder = requestBuilder;
            }
            
            /// <inheritdoc />
            public global::System.Net.Http.HttpClient Client { get; }
            
            
            private static readonly global::System.Type[] ____typeParameters = new global::System.Type[]{typeof(global::ixvoTra.Sync.Application.HttpClients.Models.Graph.DraftMessageCreateRequest), typeof(string)};
            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Application.Common.Models.DraftMessageCreateResponse> CreateDraftMessage(global::ixvoTra.Sync.Application.HttpClients.Models.Graph.DraftMessageCreateRequest draftMessageCreateRequest, string token)
            {
                var arguments = new object[]{draftMessageCreateRequest, token};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("CreateDraftMessage", ____typeParameters);
                return await ((global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Application.Common.Models.DraftMessageCreateResponse>)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            private static readonly global::System.Type[] ____typeParameters0 = new global::System.Type[]{typeof(string), typeof(string)};
            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::System.IO.Stream> DownloadMailStream(string messageId, string token)
            {
                var arguments = new object[]{messageId, token};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("DownloadMailStream", ____typeParameters0);
                return await ((global::System.Threading.Tasks.Task<global::System.IO.Stream>)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            private static readonly global::System.Type[] ____typeParameters1 = new global::System.Type[]{typeof(string), typeof(string), typeof(string)};
            /// <inheritdoc />
            public async global::System.Threading.Tasks.Task<global::System.Net.Http.HttpResponseMessage> DownloadAttachment(string messageId, string attachmentId, string token)
            {
                var arguments = new object[]{messageId, attachmentId, token};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("DownloadAttachment", ____typeParameters1);
                return await ((global::System.Threading.Tasks.Task<global::System.Net.Http.HttpResponseMessage>)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            private static readonly global::System.Type[] ____typeParameters2 = new global::System.Type[]{typeof(string), typeof(string), typeof(global::ixvoTra.Sync.Shared.AccountIntegrations.AccountIntegrationType)};
            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Shared.Graph.GraphResponse<global::ixvoTra.Sync.Shared.Graph.GraphMember>> global::ixvoTra.Sync.Shared.HttpClients.IGraphSharedClient.GetGroupMembers(string groupId, string token, global::ixvoTra.Sync.Shared.AccountIntegrations.AccountIntegrationType integrationType)
            {
                var arguments = new object[]{groupId, token, integrationType};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetGroupMembers", ____typeParameters2);
                return await ((global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Shared.Graph.GraphResponse<global::ixvoTra.Sync.Shared.Graph.GraphMember>>)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            private static readonly global::System.Type[] ____typeParameters3 = new global::System.Type[]{typeof(string), typeof(string), typeof(global::ixvoTra.Sync.Shared.AccountIntegrations.AccountIntegrationType)};
            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Shared.Graph.GraphResponse<global::ixvoTra.Sync.Shared.Graph.GraphMember>> global::ixvoTra.Sync.Shared.HttpClients.IGraphSharedClient.GetGroupOwners(string groupId, string token, global::ixvoTra.Sync.Shared.AccountIntegrations.AccountIntegrationType integrationType)
            {
                var arguments = new object[]{groupId, token, integrationType};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetGroupOwners", ____typeParameters3);
                return await ((global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Shared.Graph.GraphResponse<global::ixvoTra.Sync.Shared.Graph.GraphMember>>)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            private static readonly global::System.Type[] ____typeParameters4 = new global::System.Type[]{typeof(string), typeof(string), typeof(global::System.Threading.CancellationToken), typeof(global::ixvoTra.Sync.Shared.AccountIntegrations.AccountIntegrationType)};
            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Shared.Graph.GraphMember> global::ixvoTra.Sync.Shared.HttpClients.IGraphSharedClient.GetUser(string userId, string token, global::System.Threading.CancellationToken cancellationToken, global::ixvoTra.Sync.Shared.AccountIntegrations.AccountIntegrationType integrationType)
            {
                var arguments = new object[]{userId, token, cancellationToken, integrationType};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetUser", ____typeParameters4);
                return await ((global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Shared.Graph.GraphMember>)______func(Client, arguments)).ConfigureAwait(false);
            }
            
            
            private static readonly global::System.Type[] ____typeParameters5 = new global::System.Type[]{typeof(string), typeof(string), typeof(global::ixvoTra.Sync.Shared.AccountIntegrations.AccountIntegrationType)};
            /// <inheritdoc />
            async global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Shared.Graph.GraphResponse<global::ixvoTra.Sync.Shared.Graph.GraphMember>> global::ixvoTra.Sync.Shared.HttpClients.IGraphSharedClient.GetGroupMembersByNextLink(string path, string token, global::ixvoTra.Sync.Shared.AccountIntegrations.AccountIntegrationType integrationType)
            {
                var arguments = new object[]{path, token, integrationType};
                var ______func = requestBuilder.BuildRestResultFuncForMethod("GetGroupMembersByNextLink", ____typeParameters5);
                return await ((global::System.Threading.Tasks.Task<global::ixvoTra.Sync.Shared.Graph.GraphResponse<global::ixvoTra.Sync.Shared.Graph.GraphMember>>)______func(Client, arguments)).ConfigureAwait(false);
            }
        }
    }
}
#pragma warning restore 612,618
#pragma warning restore 649
#pragma warning restore 169
#pragma warning restore 8669
#pragma warning restore 1591
