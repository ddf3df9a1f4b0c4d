/*
 * User roles numbered with gaps; Mobile and EndUser alias Technician, ExpertUser and EndExpert
 * alias Expert, CompanyAdmin aliases Admin.
 */
namespace TeleService.Shared.Types
{
    public enum UserType
    {
        None = 0,
        Technician = 10,
        Expert = 20,
        Admin = 50,
        SuperAdmin = 100,
        Mobile = Technician,
        ExpertUser = Expert,
        CompanyAdmin = Admin,
        EndUser = Technician,
        EndExpert = Expert
    };
}
