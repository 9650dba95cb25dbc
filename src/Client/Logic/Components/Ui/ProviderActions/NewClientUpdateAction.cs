/*
 * User action for a client update that holds a link and downloading, informed and upgradable
 * flags. Every instance is built with the same fixed id and the same type string.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class NewClientUpdateAction : UserAction
{
    public string UpdateLink { get; set; }
    public bool IsDownloading { get; set; }

    public bool IsInformed { get; set; }

    public override string Type => "clientNewUpdate";

    public bool IsUpgradableGnomeSoftware { get; set; }
    private const string FixedId = "new-client-update";

    public NewClientUpdateAction() : base(FixedId)
    {
    }
}
