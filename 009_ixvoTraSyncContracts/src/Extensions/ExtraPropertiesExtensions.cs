/*
 * Converts the permission flags and license features of the extra properties both ways. Each
 * direction always builds both nested objects and reads every flag through a null-conditional, so
 * a missing nested object on the source side gives all of its flags false.
 */
using ixvoTra.Sync.Domain.HttpClients.Models;

namespace ixvoTra.Sync.Contracts.Extensions;

public static class ExtraPropertiesExtensions
{
    public static ExtraProperties ToDomain(this ExtraPropertiesProto self)
    {
        // Because a null Permissions or LicenseFeatures comes out as an object of false flags, a
        // round trip never restores null, and null cannot be told apart from all-false after
        // conversion.
        return new ExtraProperties
        {
            Permissions = new Permissions
            {
                StorageCreate = self.Permissions?.StorageCreate ?? false,
                StorageDelete = self.Permissions?.StorageDelete ?? false,
                StoragePublish = self.Permissions?.StoragePublish ?? false,
            },
            LicenseFeatures = new LicenseFeatures
            {
                FeatureAutopilot = self.LicenseFeatures?.FeatureAutopilot ?? false,
                FeatureSearchMessages = self.LicenseFeatures?.FeatureSearchMessages ?? false,
            }
        };
    }

    public static ExtraPropertiesProto ToProto(this ExtraProperties self)
    {
        return new ExtraPropertiesProto
        {
            Permissions = new PermissionsProto()
            {
                StorageDelete = self.Permissions?.StorageDelete ?? false,
                StoragePublish = self.Permissions?.StoragePublish ?? false,
                StorageCreate = self.Permissions?.StorageCreate ?? false
            },
            LicenseFeatures = new LicenseFeaturesProto()
            {
                FeatureAutopilot = self.LicenseFeatures?.FeatureAutopilot ?? false,
                FeatureSearchMessages = self.LicenseFeatures?.FeatureSearchMessages ?? false,
            }
        };
    }
}
