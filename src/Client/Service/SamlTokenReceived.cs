/*
 * Void callback signature that receives a single SamlTokenContract instance.
 */
namespace Shared.Client.Service;

public delegate void SamlTokenReceived(SamlTokenContract token);
