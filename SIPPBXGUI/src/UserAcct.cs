using System;

namespace SIPPBXGUI
{
    /// <summary>
    /// A user of the window. permit: 0 all menus, 1 operator, 2 report viewer (see
    /// PBXMainForm.SetUserPermit).
    /// </summary>
    public class UserAcct
    {
        public string userName;
        public string passWord;
        public int permit;

        public UserAcct()
        {
            userName = "";
            passWord = "";
            permit = 0;
        }
    }
}
