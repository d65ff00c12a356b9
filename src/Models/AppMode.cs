/*
 * Three application roles, where Host equals zero and is therefore default(AppMode).
 */
namespace SelneVo.Models;

public enum AppMode
{
    Host,
    Client,
    Both,
}
