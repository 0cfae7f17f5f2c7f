/*
 * Shows one challenge per 1-based page: its image, its localized titles with placeholders filled
 * in, its reward and its completion tick, plus a row of completion ticks. On enable it opens at
 * the last completed challenge, or page 1, and when that completion unlocked the final car it sets
 * CarRewardCtrl.car_id and activates the reward overlay. Page buttons reach ButtonClick by name
 * and step within 1 to Challenges.Instance.Count.
 */
using UnityEngine;
using System.Collections.Generic;
using eltero;

public class ChallengesCtrl : MonoBehaviour
{
	public GameObject carRewardOverlay;
	public SpriteRenderer challengeImage;
	public Sprite[] challengeImageSprites;
	public TextMesh challengeTitle1;
	public TextMesh challengeTitle2;
    public TextMesh challengeRewardCoins;
	public GameObject challengeTick;

	public GameObject completionBarFill;
	public UIGrid completionBarGrid;
	
	private int currentPage;
    
    private void OnEnable()
    {
        var lastCompletedChallenge = Challenges.Instance.LastCompletedChallenge;
        int challengeToShow = 1;

		if (lastCompletedChallenge != null)
		{
            challengeToShow = lastCompletedChallenge.ID;
		    // Cleared here so the same completion opens this page only once; the reward overlay
		    // activated below then sees no last completed challenge.
		    Challenges.Instance.ResetLastCompletedChallenge();
			
			if (Challenges.Instance.UnlockedFinalCar)
            {
				Challenges.Instance.ResetUnlockedFinalCarFlag();
                NavCtrl.Get().SyncCars(true);
                // car_id must be set before SetActive, since the overlay's OnEnable reads it at
                // once.
                CarRewardCtrl.car_id = Challenges.Instance.FinalCarID;
            
                carRewardOverlay.SetActive(true);
            }
        }

        SetCurrentChallenge(challengeToShow);
		SetCompletions(Challenges.Instance.Completions());
	}
	
	public void PreviousPage()
	{
		int page = currentPage - 1;

		if (page >= 1)
		{
			SetCurrentChallenge(page);
		}
	}
	
	public void NextPage()
	{
		int page = currentPage + 1;

		if (page <= Challenges.Instance.Count)
		{
			SetCurrentChallenge(page);
		}
	}
	
	private void SetCurrentChallenge(int page)
	{
		currentPage = page;
		SetChallenge(Challenges.Instance.Get(page));
	}
	
	private void SetChallenge(Challenges.Challenge challenge)
	{
		// Pages are 1-based, so page 3 shows challengeImageSprites[2].
		challengeImage.sprite = challengeImageSprites[currentPage - 1];
		
		challengeTitle1.text = string.IsNullOrEmpty(challenge.Title1) ? string.Empty : Language.Get(challenge.Title1);
		challengeTitle2.text = string.IsNullOrEmpty(challenge.Title2) ? string.Empty : Language.Get(challenge.Title2);
		challengeRewardCoins.text = challenge.Reward.ToString();

		challengeTick.SetActive(Challenges.Instance.Completions().Contains(challenge.ID));
		
		if (challenge is Challenges.TrackChallenge)
		{
			TrackResourceManager.Properties properties = TrackResourceManager.properties((challenge as Challenges.TrackChallenge).Name);
			// Builds the <N> text as environment, difficulty and sequence joined by spaces.
			string track = TrackResourceManager.environment_string(properties.environment) + " " + TrackResourceManager.difficulty_string(properties.difficulty) + " " + properties.sequence;
			
			challengeTitle1.text = challengeTitle1.text.Replace("<N>", track);
			challengeTitle2.text = challengeTitle2.text.Replace("<N>", track);
		}
		
		if (challenge is Challenges.ScanChallenge)
		{
			int total = (challenge as Challenges.ScanChallenge).TotalCarsToScan;
			
			challengeTitle1.text = challengeTitle1.text.Replace("<U>", total.ToString());
			challengeTitle2.text = challengeTitle2.text.Replace("<U>", total.ToString());

            int scannedSoFar = Challenges.Instance.CarsScannedSoFarForChallenge(challenge.ID);

            challengeTitle1.text = challengeTitle1.text.Replace("<P>", scannedSoFar.ToString());
            // The second title is blanked once the challenge is completed, so no progress count is
            // shown then.
            challengeTitle2.text = Progress.is_challenge_completed(challenge.ID) ? string.Empty : challengeTitle2.text.Replace("<P>", scannedSoFar.ToString());
		}
		else if (challenge is Challenges.TimeChallenge)
		{
			// The int cast truncates, so 90.7 seconds shows as 90.
			int time = (int)(challenge as Challenges.TimeChallenge).TotalTime;
				
			challengeTitle1.text = challengeTitle1.text.Replace("<T>", time.ToString());
			challengeTitle2.text = challengeTitle2.text.Replace("<T>", time.ToString());
		}
	}

	private void SetCompletions(List<int> completedChallenges)
	{
		for (int child = 1; child <= completionBarGrid.GetChildList().size; child++)
		{
			// Tick n is on only if n is within the active challenge count and completed; with 3
			// active and {2, 5} completed, only tick 2 is on.
			BroadcastMessage("OBROZOToggle", new OBROZOToggleBehavior.toggle("challengeCompletionTick" + child, child <= GoopManager.instance.active_challenges() && completedChallenges.Contains(child)));
		}
	}
	
	private void ButtonClick(string name)
    {
		switch (name)
		{
			case "ChallengesNextPageButton":
				NextPage();
				break;
			case "ChallengesPreviousPageButton":
				PreviousPage();
				break;
		}
    }
}
