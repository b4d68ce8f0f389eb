/*
 * Declares the user-database contract as two abstract operations, creating a user-to-database link
 * and looking one up, each left to a provider-specific subclass.
 */
using AutoMapper;
using WelveRio.Helpers;
using WelveRio.Models.DataControllerModels;
using WelveRio.Models.IRepository;
using System.Data.Entity;
using System.Dynamic;

namespace WelveRio.Models.Repository
{
	public abstract class UserDatabaseRepositoryBase : IUserDatabaseRepository
	{
		public abstract CreateUserDatabaseViewModel CreateUserDatabase(CreateUserDatabaseBindingModel model, string userId);
		public abstract GetUserDatabaseViewModel GetUserDatabase(GetUserDatabaseBindingModel model);
	}
}
