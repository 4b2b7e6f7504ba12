using UnityEngine;

/// <summary>
/// Corporate setup: the patient, clinic and doctor data of the current user that the report and
/// the corporate mail use.
/// </summary>
public class CorporateSetupScreen : MonoBehaviour
{
    public UIInput fullName;
    public UIInput gender;
    public UIInput passport;
    public UIInput date_of_birth;
    public UIInput clinic_name;
    public UIInput clinic_address;
    public UIInput doctors_name;
    public UIInput doctors_email;
    public UIInput email;

    public void Init()
    {
        MainDataStorage.UserData user = MainDataStorage.self.progress.currentUser;
        fullName.value = user.fullName;
        gender.value = user.gender;
        passport.value = user.passport;
        date_of_birth.value = user.date_of_birth;
        clinic_name.value = user.clinic_name;
        clinic_address.value = user.clinic_address;
        doctors_name.value = user.doctors_name;
        doctors_email.value = user.doctors_email;
        email.value = user.email;
    }

    public void SaveAll()
    {
        MainDataStorage.UserData user = MainDataStorage.self.progress.currentUser;
        user.fullName = fullName.value.Trim();
        user.gender = gender.value.Trim();
        user.passport = passport.value.Trim();
        user.date_of_birth = date_of_birth.value.Trim();
        user.clinic_name = clinic_name.value.Trim();
        user.clinic_address = clinic_address.value.Trim();
        user.doctors_name = doctors_name.value.Trim();
        user.doctors_email = doctors_email.value.Trim();
        user.email = email.value.Trim();
        MainDataStorage.self.SaveGameProgress();
    }

    /// <summary>
    /// The stored setup is valid when every field is filled and both e-mails are valid.
    /// </summary>
    internal bool IsValid()
    {
        MainDataStorage.UserData user = MainDataStorage.self.progress.currentUser;
        string[] fields = { user.fullName, user.gender, user.passport, user.date_of_birth, user.clinic_name,
            user.clinic_address, user.doctors_name, user.doctors_email, user.email };
        foreach (string field in fields)
        {
            if (string.IsNullOrEmpty(field))
                return false;
        }
        return Validator.EmailIsValid(user.doctors_email) && Validator.EmailIsValid(user.email);
    }
}
