/*
 * Checks the edit-asset permission, then loads one asset's parent, child and user relations plus
 * the asset relation types into public lists for the page.
 */
using System;
using System.Collections.Generic;
using LS.Models.Assets;
using LS.Enums;
using LS.Controllers;
using LS.DAL;

public partial class Asset_Relations_EditRelations : LS.NoViewStatePage
{
    /// <summary>
    /// These start empty so they stay usable when no valid AssetID is given.
    /// </summary>
    public List<AssetRelation> AssetRelationsChildren = new List<AssetRelation>();
    public List<AssetRelation> AssetRelationsParents = new List<AssetRelation>();
    public List<AssetUserRelation> UserRelations = new List<AssetUserRelation>();
    public List<AssetRelationType> AssetRelationTypes;

    protected void Page_Load(object sender, EventArgs e)
    {
        LS.User.Current().CheckRoleRedirect(Permission.EditAsset);
        AssetRelationController relationController = new AssetRelationController(new AssetRelationRepository());

        // A missing or non-numeric AssetID skips loading and leaves the three relation lists
        // empty.
        if (int.TryParse(Request["AssetID"], out var assetID))
        {
            AssetRelationsParents = relationController.GetParentRelations(assetID);
            AssetRelationsChildren = relationController.GetChildRelations(assetID);
            UserRelations = relationController.GetAssetUserRelations(assetID, RelationType.All, true, "");
        }

        // Loaded even without an AssetID.
        AssetRelationTypes = relationController.GetAssetRelationTypes(RelationType.Asset);
    }
}
