/*
 * Reads app information, optionally for one user, and the RSS items of the blog feed.
 */
using WelveRio.Models.DataControllerModels;
using System.Collections.Generic;

namespace WelveRio.Models.IRepository
{
    public interface ICommonRepository
    {
        GetAppInfoViewModel GetAppInfo(string userId = null);
        List<RssChanelItem> GetBlogFeed();
    }
}
