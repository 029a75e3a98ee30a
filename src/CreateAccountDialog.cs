/*
 * Reads username, mail and password from three input fields, passes them to GameLogic to create an
 * account and then hides the dialog; Cancel only hides it.
 */
using UnityEngine;
using UnityEngine.UI;

public class CreateAccountDialog : MonoBehaviour {

	public InputField usernameInput;
	public InputField mailInput;
	public InputField passwordInput;

	public void CreateAccount() {
		string username = usernameInput.text;
		string mail = mailInput.text;
		string password = passwordInput.text;
		Debug.Log(username + " / " + mail);
		// Each value needs at least two characters; otherwise nothing is sent and the dialog stays
		// open.
		if(username != null && mail != null && password != null && username.Length > 1 && mail.Length > 1 && password.Length > 1) {
			GameLogic.DoCreateAccount(username, mail, password);
			gameObject.SetActive(false);
		}
	}

	public void Cancel() {
		gameObject.SetActive(false);
	}

	public void PrefillMail(string mail) {
		mailInput.text = mail;
	}
}
