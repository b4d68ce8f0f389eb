/*
 * Contract the setting-control controller calls. Every operation also receives the caller's
 * Identity user id, which the controller reads from the request, and update and delete report
 * success as a bool.
 */
using WelveRio.Models.DataControllerModels;

namespace WelveRio.Models.IRepository
{
    public interface ISettingControlRepository
    {
        GetSettingControlViewModel  GetSettingControl(int Id, string userId); //By PK.
        GetSettingControlsViewModel GetSettingControls(QueryModel model, 
                                                        string userId);
        CreateSettingControlViewModel CreateSettingControl(CreateSettingControlBindingModel model, 
                                                            string userId);
        bool UpdateSettingControl(UpdateSettingControlBindingModel model, string userId);
        bool DeleteSettingControl(int Id, 
                                    string userId);
    }
}
