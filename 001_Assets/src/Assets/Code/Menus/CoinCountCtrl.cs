/*
 * Shows the player's coin total on a TextMesh every frame and adds 10000 coins when the cheat
 * button is clicked.
 */
using UnityEngine;
using eltero;

public class CoinCountCtrl : MonoBehaviour {
    public GameObject CoinCountText;

    void ButtonClick(string buttonName) {
        if (buttonName == "CheatAddCoins") {
            Progress.PlayerState player_state = Progress.player_state();
            // For example, 250 coins becomes 10250 before the whole state is stored again.
            player_state.coins += 10000;
            Progress.set_player_state( player_state );
        }
    }

    void Update() {
        CoinCountText.GetComponent<TextMesh>().text = Language.FormatInteger(Progress.player_state().coins);
    }
}
