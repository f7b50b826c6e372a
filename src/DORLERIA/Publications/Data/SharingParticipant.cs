/*
 * A user name with a sharing role; the two-argument constructor defaults the role to Contributor.
 */
namespace DORLERIA.Publications.Data
{
    public class SharingParticipant
    {
        public SharingRole Role;

        public string UserName;

        public SharingParticipant()
        {
        }

        public SharingParticipant(string username, SharingRole role = SharingRole.Contributor)
        {
            this.UserName = username;
            this.Role = role;
        }
    }
}
