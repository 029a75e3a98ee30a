/*
 * Reads mail and password from its fields. When both hold at least two characters, it starts a
 * login that leads to the MainMenu and hides itself. CreateAccount swaps to the account dialog and
 * carries the typed mail over.
 */
using UnityEngine;
using UnityEngine.UI;

public class LoginDialog : MonoBehaviour {

	public InputField mailInput;
	public InputField passwordInput;
	public CreateAccountDialog CreateAccountDialog;

	public void Login() {
		string mail = mailInput.text;
		string password = passwordInput.text;
		if(mail != null && password != null && mail.Length > 1 && password.Length > 1) {
			GameLogic.DoLogin(mail, password, "MainMenu");
			gameObject.SetActive(false);
		}
	}

	public void CreateAccount() {
		gameObject.SetActive(false);
		CreateAccountDialog.gameObject.SetActive(true);
		CreateAccountDialog.PrefillMail(mailInput.text);
	}

	public void PrefillMail(string mail) {
		mailInput.text = mail;
	}
}
