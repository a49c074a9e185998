namespace PeldaZo.AutoTraq.DBO
{
    using PeldaZo.DBO.Users;

    /// <summary>
    /// Marks a user with the supervisor role.
    /// </summary>
    public interface ISupervisorUser : IUser
    {
    }

    /// <summary>
    /// Marks a user with the local administrator role; local admins are also supervisors.
    /// </summary>
    public interface ILocalAdminUser : ISupervisorUser
    {
    }

    /// <summary>
    /// Marks a user with the global administrator role; global admins are also local admins.
    /// </summary>
    public interface IGlobalAdminUser : ILocalAdminUser
    {
    }
}
