/*
 * Wraps the game's player-versus-player web endpoints. Each public method packs its arguments into
 * a string-keyed dictionary, sends it with SendRequest on an authenticated client, and turns the
 * reply into either a typed result for an onSuccess callback or an error for onFail. Every method
 * except GetLevels uses the one client created in the constructor, and Poll forwards only to that
 * client. GetLevels creates its own client and returns it as a Pollable for the caller to drive.
 * Replies are either mapped with ObjectMapper into the nested result classes or built by hand into
 * Challenge objects, and UpdateChallenge can chain a second upload request when the server
 * supplies a URL.
 */
using UnityEngine;
using SharpUnit;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ICSharpCode.SharpZipLib.Zip;

namespace Drasania.Net
{
	/// <summary>
	/// Implements Pollable, so an owner can drive the shared client through Poll. The only state it
	/// keeps is that client.
	/// </summary>
	public class ChallengeManager : Pollable
	{
		/// <summary>
		/// Set once in the constructor and reused by every request method except GetLevels, so all
		/// their callbacks depend on this manager being polled.
		/// </summary>
		AuthenticatedClient client;

		public ChallengeManager( string game, string platform, string version, User user )
		{
			// Takes a fresh authenticated client from the TurboNet singleton.
			client = TurboNet.instance.InstantiateAuthenticatedClient();
		}

		public Pollable GetLevels( System.Action<GetLevelsResponse> onSuccess, System.Action<ResponseStatus> onFail )
		{
			Dictionary<string,object> input = new Dictionary<string, object>();
			// A separate client for this one request. It is returned at the end so the caller can
			// poll it; Poll on this manager never reaches it.
			AuthenticatedClient levelsClient = TurboNet.instance.InstantiateAuthenticatedClient();

			levelsClient.SendRequest( "pvp/getlevels", input, delegate( IDictionary<string, object> responseData, bool success, ResponseStatus status )
			{
				if( success )
				{
					GetLevelsResponse response;

					try
					{
						// A mapping exception is logged and turned into onFail with the request's
						// status, so onSuccess only ever receives a fully mapped response.
						response = ObjectMapper.Map<GetLevelsResponse>(responseData);
					}
					catch(Exception e)
					{
						UnityEngine.Debug.LogException(e);
						onFail(status);
						return;
					}

					onSuccess( response );
				}
				else
				{
					onFail(status);
				}

			} );

			// The caller owns this pollable and must keep polling it until one of the two
			// callbacks has run.
			return levelsClient;
		}

		public void GetChallengesWithOpponent( Challenge.User opponent, string cursor, long pageSize, System.Action<ChallengePage> onSuccess, System.Action<ResponseStatus,string> onFail )
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			// Only the opponent's userId goes into the body, under the key opponentId.
			data["opponentId"] = opponent.userId;
			// cursor and pageSize pass straight through to the server for paging, with no checks
			// made on either here.
			data["cursor"] = cursor;
			data["pageSize"] = pageSize;

			client.SendRequest("pvp/getchallengesforopponent", data, delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status)
			{
				if( success )
				{
					ChallengePage page;

					try
					{
						page = ObjectMapper.Map<ChallengePage>(responseData);
					}
					catch(Exception e)
					{
						// Unlike most sibling methods, this path does not log the exception; only
						// its Message reaches onFail.
						onFail( status, e.Message );
						return;
					}

					onSuccess( page );
				}
				else
				{
					// GetValue falls back to the placeholder text when a failed reply carries no
					// errorMessage, so onFail still gets a message when the server sent none.
					string message = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					onFail( status, message );
				}
			});
		}

		public void GetChallenges( Challenge.Status challengeStatus, string cursor, long pageSize, System.Action<ChallengePage> onSuccess, System.Action<ResponseStatus, string> onFail )
		{
			// The server receives the enum member's name from ToString, so renaming a
			// Challenge.Status member changes the request. For example, Status.Active is sent as
			// "Active".
			string status = challengeStatus.ToString();
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["status"] = status;
			data["cursor"] = cursor;
			data["pageSize"] = pageSize;
			
			// The callback parameter is named status2 because the local string status is already
			// in scope.
			client.SendRequest("pvp/getchallenges", data, delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status2)
			                   {
				if( success )
				{
					ChallengePage page;
					
					try
					{
						page = ObjectMapper.Map<ChallengePage>(responseData);
					}
					catch(Exception e)
					{
						UnityEngine.Debug.LogException(e);
						onFail( status2, e.Message );
						return;
					}
					
					onSuccess( page );
				}
				else
				{
					string message = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					onFail( status2, message );
				}
			});
		}

		public void GetChallengeResults( string challengeId, System.Action<ChallengeResults> onSuccess, System.Action<ResponseStatus,string> onFail )
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["challengeId"] = challengeId;

			client.SendRequest("pvp/getchallengeresults", data, delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status)
			{
				if( success )
				{
					ChallengeResults challengeResults;

					try
					{
						// A failure to map, or a missing field the mapper rejects, is logged and
						// reported with the exception's Message.
						challengeResults = ObjectMapper.Map<ChallengeResults>(responseData);
					}
					catch(Exception e)
					{
						UnityEngine.Debug.LogException(e);
						onFail( status, e.Message );
						return;
					}

					onSuccess( challengeResults );
				}
				else
				{
					string message = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					onFail( status, message );
				}
			});
		}

		public void CreateChallenge( Challenge.User opponent, string level, float timeStart, System.Action<Challenge> onSuccess, System.Action<ResponseStatus,string> onFail )
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			// Sends the id under the key opponent here, whereas GetChallengesWithOpponent uses
			// opponentId.
			data["opponent"] = opponent.userId;
			data["level"] = level;
			// timeStart goes to the server and is also copied into the Challenge that is built
			// locally on success.
			data["timeStart"] = timeStart;

			client.SendRequest("pvp/createchallenge", data, delegate(IDictionary<string, object> response, bool success, ResponseStatus status)
			{
				if( success )
				{
					Challenge challenge = null;

					try
					{
						// GetRequiredValue throws when a key is missing. That lands in the catch
						// below, which reports the full exception text, not just its Message,
						// through onFail.
						string challengeId = response.GetRequiredValue<string>("challengeId");
						string boardId = response.GetRequiredValue<string>("boardId");

						// The challenge is assembled from the two reply ids and the caller's own
						// arguments rather than mapped from the reply. It has no previous
						// challenge id, zeroed win, draw and loss counts, and Active status.
						challenge = new Challenge(
							challengeId,
							null,
							boardId,
							null,
							opponent,
							Challenge.Status.Active,
							timeStart,
							0,
							0,
							0,
							level,
							true);
					}
					catch(Exception e)
					{
						UnityEngine.Debug.LogException(e);
						string errorMessage = e.ToString();
						onFail( status, errorMessage );
						return;
					}

					onSuccess( challenge );
				}
				else
				{
					string message = response.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					onFail( status, message );
				}
			});
		}

		public void ContinueChallenge( Challenge previousChallenge, string level, float timeStart, System.Action<Challenge> onSuccess, System.Action<ResponseStatus,string> onFail )
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			// Links the new challenge to the earlier one by id. Only challengeId is required back
			// from the server.
			data["previousChallengeId"] = previousChallenge.challengeId;
			data["level"] = level;
			data["timeStart"] = timeStart;
			
			client.SendRequest("pvp/continuechallenge", data, delegate(IDictionary<string, object> response, bool success, ResponseStatus status)
			{
				if( success )
				{
					Challenge challenge = null;
					
					try
					{
						string challengeId = response.GetRequiredValue<string>("challengeId");
						
						// Carries forward the previous challenge's opponent and its wins, draws
						// and losses, so the series keeps its record. boardId is left null here,
						// unlike in CreateChallenge.
						challenge = new Challenge(
							challengeId,
							previousChallenge.challengeId,
							null,
							null,
							previousChallenge.opponent,
							Challenge.Status.Active,
							timeStart,
							previousChallenge.wins,
							previousChallenge.draws,
							previousChallenge.losses,
							level,
							true);

						// Copied separately so the follower flag also carries over to the new
						// challenge.
						challenge.areMutualFollowers = previousChallenge.areMutualFollowers;
					}
					catch(Exception e)
					{
						UnityEngine.Debug.LogException(e);
						string errorMessage = e.ToString();
						onFail( status, errorMessage );
						return;
					}
					
					onSuccess( challenge );
				}
				else
				{
					string message = response.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					onFail( status, message );
				}
			});
		}

		public void FinishChallenge( string challengeId, string tauntMessage, int pairingNumber, int secondaryPairingNumber, System.Action<FinishChallengeResult> onSuccess, Client.RequestFailedDelegate onFail )
		{
			Dictionary<string, object> input = new Dictionary<string, object>();
			input["challengeId"] = challengeId;
			// The taunt key is left out entirely when the message is null or empty, rather than
			// being sent blank.
			if( !string.IsNullOrEmpty(tauntMessage) )
			{
				input["taunt"] = tauntMessage;
			}
			input["pairingNumber"] = pairingNumber;
			input["secondaryPairingNumber"] = secondaryPairingNumber;

			client.SendRequest( "pvp/finishchallenge", input, delegate(IDictionary<string, object> response, bool success, ResponseStatus status)
			{
				if( success )
				{
					// When onSuccess is null, the reply is not mapped at all.
					if( onSuccess != null )
					{
						FinishChallengeResult result = ObjectMapper.Map<FinishChallengeResult>(response);
						onSuccess(result);
					}
				}
				else
				{
					// onFail is called here without a null check, so callers must pass one.
					onFail(status, response.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!") );
				}
			} );
		}

		public void DeclineChallenge( string challengeId, System.Action onSuccess, Client.RequestFailedDelegate onFail )
		{
			Dictionary<string, object> input = new Dictionary<string, object>();
			input["challengeId"] = challengeId;

			client.SendRequest("pvp/declinechallenge", input, delegate(IDictionary<string, object> response, bool success, ResponseStatus status)
			{
				if( success )
				{
					if( onSuccess != null )
					{
						onSuccess();
					}
				}
				else
				{
					onFail(status, response.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!") );
				}
			} );
		}

		/// <summary>
		/// onFail here receives a message and a missingReward flag instead of a ResponseStatus.
		/// </summary>
		public void ClaimReward( string rewardId, System.Action<Reward> onSuccess, System.Action<string,bool> onFail )
		{
			Dictionary<string, object> input = new Dictionary<string, object>();
			input["rewardId"] = rewardId;
			
			client.SendRequest("pvp/claimreward", input, delegate(IDictionary<string, object> response, bool success, ResponseStatus status)
			{
				if( success )
				{
					Reward reward = null;

					try
					{
						// Map response
						reward = ObjectMapper.Map<Reward>(response);
					}
					catch(Exception e)
					{
						UnityEngine.Debug.LogException(e);
						// A local mapping failure reports the exception text with the flag set to
						// false, because no server flag is involved.
						onFail(e.ToString(), false);
						return;
					}

					// onSuccess fires only for a non-null mapped reward.
					if( reward != null )
					{
						onSuccess(reward);
					}
				}
				else
				{
					string message = response.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!");
					// missingReward defaults to false when the server omits it, so the caller can
					// branch on the flag only when the server set it.
					bool missingReward = response.GetValue<bool>("missingReward", false);
					onFail( message, missingReward );
				}
			});
		}

		public void PurchaseXPBoost( PurchaseRequest request, double multiplier, System.Action<PurchaseReward> onSuccess, System.Action<ResponseStatus, string> onFail )
		{
			// Starts from the purchase request's own dictionary and then adds multiplier. Any
			// existing multiplier entry from the request is overwritten.
			Dictionary<string, object> input = request.ToDictionary();
			input["multiplier"] = multiplier;

			client.SendRequest("pvp/challengepurchasexpboost", input, delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status)
			{
				if( success )
				{
					PurchaseReward reward = null;
					try
					{
						reward = ObjectMapper.Map<PurchaseReward>(responseData);
					}
					catch(Exception e)
					{
						UnityEngine.Debug.LogException(e);
						onFail(status, e.ToString());
						return;
					}

					onSuccess(reward);
				}
				else
				{
					string message = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					onFail( status, message );
				}
			});
		}

		public void AwardXPBoost( double multiplier, System.Action<PurchaseReward> onSuccess, System.Action<ResponseStatus, string> onFail )
		{
			// Uses the same reply handling as PurchaseXPBoost, but the body holds only the
			// multiplier, with no purchase data.
			Dictionary<string, object> input = new Dictionary<string, object>();
			input["multiplier"] = multiplier;
			
			client.SendRequest("pvp/challengeawardxpboost", input, delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status)
			                   {
				if( success )
				{
					PurchaseReward reward = null;
					try
					{
						reward = ObjectMapper.Map<PurchaseReward>(responseData);
					}
					catch(Exception e)
					{
						UnityEngine.Debug.LogException(e);
						onFail(status, e.ToString());
						return;
					}
					
					onSuccess(reward);
				}
				else
				{
					string message = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					onFail( status, message );
				}
			});
		}

		public void GetProgressions( System.Action<List<Progression>> onSuccess, System.Action<string> onFail, params string[] userIds )
		{
			Dictionary<string, object> input = new Dictionary<string, object>();
			// Because the parameter is params, callers can list ids one by one. With no ids, an
			// empty array is sent.
			input["userIds"] = userIds;

			// This endpoint name has no pvp/ prefix, unlike the others in this class.
			client.SendRequest("getprogressions", input, delegate(IDictionary<string, object> response, bool success, ResponseStatus status)
			{
				if( success )
				{
					try
					{
						// The reply maps each user id to a dictionary holding level and
						// levelProgress. For example, {"u1": {"level": 5, "levelProgress": 0.4}}
						// yields one Progression with userId u1, level 5 and levelProgress 0.4.
						Dictionary<string, object> progressions = response.GetRequiredValue<Dictionary<string, object>>("progressions");
						List<Progression> list = new List<Progression>();
						// Any exception in this loop, such as a missing level, discards the whole
						// list and sends the exception text to onFail.
						foreach( KeyValuePair<string, object> kvp in progressions )
						{
							Dictionary<string, object> progressionData = kvp.Value as Dictionary<string, object>;
							Progression progression = new Progression();
							progression.userId = kvp.Key;
							progression.level = progressionData.GetRequiredValue<long>("level");
							progression.levelProgress = progressionData.GetRequiredValue<double>("levelProgress");
							list.Add(progression);
						}

						// onSuccess runs inside the try, so an exception thrown by the caller's
						// handler is also logged and reported through onFail.
						onSuccess(list);
					}
					catch(Exception e)
					{
						UnityEngine.Debug.LogException(e);
						onFail(e.ToString());
					}
				}
				else
				{
					onFail( response.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!" ) );
				}
			});
		}

		/// <summary>
		/// blobData must not be null, because its Length is read directly. A null score is left out
		/// of the body, while secondaryScore and both times are always sent.
		/// </summary>
		public void UpdateChallenge( string challengeId, long? score, long secondaryScore, byte[] blobData, float timeUsed, float timeAdded, System.Action onSuccess, Client.RequestFailedDelegate onFail )
		{
			Dictionary<string, object> input = new Dictionary<string, object>();

			input["challengeId"] = challengeId;
			input["secondaryScore"] = secondaryScore;
			input["timeUsed"] = timeUsed;
			input["timeAdded"] = timeAdded;

			if( score.HasValue )
			{
				input["score"] = score.Value;
			}

			// An empty blob marks the update as blobless. A non-empty blob is sent only if the
			// server replies with an upload URL.
			if( blobData.Length == 0 )
			{
				input["blobless"] = true;
			}
			
			client.SendRequest("pvp/updatechallenge", input, delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status)
			                   {
				if( success )
				{
					try
					{
						// A missing uploadUrl yields null. In that case the first request alone
						// completes the update and onSuccess runs immediately.
						string uploadUrl = responseData.GetValue<string>("uploadUrl",null);
						if( !string.IsNullOrEmpty(uploadUrl) )
						{
							// The server's URL passes through FixDevServerURL before it is used.
							uploadUrl = AuthenticatedClient.FixDevServerURL(uploadUrl);
							// The same input dictionary, now flagged uploaded, is sent again to
							// the upload URL with blobData attached under the name blob. onSuccess
							// waits for this second request.
							input["uploaded"] = true;
							client.SendRequest( uploadUrl, input, delegate(IDictionary<string, object> uploadResponseData, bool success2, ResponseStatus status2)
							                   {
								if( !success2 )
								{
									if( onFail != null )
									{
										onFail(status2, uploadResponseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!") );
									}
								}
								else
								{
									if( onSuccess != null )
									{
										onSuccess();
									}
								}
							}, "blob", blobData );
						}
						else
						{
							if( onSuccess != null )
							{
								onSuccess();
							}
						}
					}
					catch
					{
						// An exception while starting the upload is reported with the first
						// reply's status and errorMessage, not with the exception text.
						if( onFail != null )
						{
							onFail( status, responseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!") );
						}
					}
				}
				else
				{
					if( onFail != null )
					{
						onFail( status, responseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!") );
					}
				}
			} );
		}

		public void UpdateChallengeTime( string challengeId, float timeUsed, float timeAdded, System.Action onSuccess, Client.RequestFailedDelegate onFail )
		{
			Dictionary<string, object> input = new Dictionary<string, object>();
			input["challengeId"] = challengeId;
			// Only the time fields are sent, with no score or blob, so no upload step follows.
			input["timeUsed"] = timeUsed;
			input["timeAdded"] = timeAdded;

			client.SendRequest("pvp/updatechallengetime", input, delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status)
			{
				if( success )
				{
					// onSuccess is invoked without a null check here, although onFail is checked,
					// so callers must pass onSuccess.
					onSuccess();
				}
				else
				{
					if( onFail != null )
					{
						onFail( status, responseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!") );
					}
				}
			} );
		}

		public void DeleteChallenge( string challengeId, System.Action onSuccess, Client.RequestFailedDelegate onFail )
		{
			Dictionary<string, object> input = new Dictionary<string, object>();
			input["challengeId"] = challengeId;

			// Succeeds with no payload. Both callbacks are optional and are skipped when null.
			client.SendRequest("pvp/deletechallenge", input, delegate(IDictionary<string, object> response, bool success, ResponseStatus status)
			{
				if( success )
				{
					if( onSuccess != null )
					{
						onSuccess();
					}
				}
				else
				{
					string message = response.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!");
					if( onFail != null )
					{
						onFail(status, message );
					}
				}
			} );
		}

		public void PokeChallenge( string challengeId, System.Action onSuccess, Client.RequestFailedDelegate onFail )
		{
			Dictionary<string, object> input = new Dictionary<string, object>();
			input["challengeId"] = challengeId;
			
			// Handled the same way as DeleteChallenge: no reply data is read on success, and both
			// callbacks may be null.
			client.SendRequest("pvp/pokechallenge", input, delegate(IDictionary<string, object> response, bool success, ResponseStatus status)
			{
				if( success )
				{
					if( onSuccess != null )
					{
						onSuccess();
					}
				}
				else
				{
					string message = response.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!");
					if( onFail != null )
					{
						onFail(status, message );
					}
				}
			} );
		}

		public void CreateRandomChallenge( string level, float timeStart, System.Action<Challenge> onSuccess, Client.RequestFailedDelegate onFail )
		{
			Dictionary<string, object> input = new Dictionary<string, object>();
			input["level"] = level;
			input["timeStart"] = timeStart;

			// Follows CreateChallenge, except the body has no opponent and the local Challenge
			// gets a null opponent.
			client.SendRequest("pvp/createrandomchallenge", input, delegate(IDictionary<string, object> response, bool success, ResponseStatus status)
			{
				if( success )
				{
					Challenge challenge = null;
					
					try
					{
						string challengeId = response.GetRequiredValue<string>("challengeId");
						string boardId = response.GetRequiredValue<string>("boardId");
						
						challenge = new Challenge(
							challengeId,
							null,
							boardId,
							null,
							null,
							Challenge.Status.Active,
							timeStart,
							0,
							0,
							0,
							level,
							true);
					}
					catch(Exception e)
					{
						UnityEngine.Debug.LogException(e);
						string errorMessage = e.ToString();
						// The full exception text is passed to onFail, but this call has no null
						// check, unlike the server-failure branch below.
						onFail( status, errorMessage );
						return;
					}
					
					onSuccess( challenge );
				}
				else
				{
					string message = response.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!");
					if( onFail != null )
					{
						onFail(status, message );
					}
				}
			} );
		}

		public void FindRandomChallenge( long level, int pairingNumber, int secondaryPairingNumber, float timeStart, System.Action<Challenge,bool> onSuccess, Client.RequestFailedDelegate onFail )
		{
			bool isDebug = false;
			bool isBeta = false;
			// isDebug mirrors Unity's isDebugBuild, so development builds identify themselves to
			// the server. isBeta is always sent as false.
			isDebug = UnityEngine.Debug.isDebugBuild;
			Dictionary<string, object> input = new Dictionary<string, object>();
			input["isDebug"] = isDebug;
			input["isBeta"] = isBeta;
			input["level"] = level;
			input["pairingNumber"] = pairingNumber;
			input["secondaryPairingNumber"] = secondaryPairingNumber;
			input["timeStart"] = timeStart;
			client.SendRequest("pvp/findrandomchallenge", input, delegate(IDictionary<string, object> response, bool success, ResponseStatus status)
			{
				if( success )
				{
					Challenge challenge = null;
					bool tryAgain = false;

					try
					{
						// challenge is optional in the reply, but tryAgain is required. A reply
						// without a challenge still succeeds, passing null together with the
						// tryAgain flag, so callers must handle a null challenge.
						IDictionary<string,object> challengeResponse = response.GetValue<IDictionary<string, object>>("challenge", null);
						tryAgain = response.GetRequiredValue<bool>("tryAgain");

						if( challengeResponse != null )
						{
							// A present challenge is mapped in full, unlike the create methods,
							// which build one from ids.
							challenge = ObjectMapper.Map<Challenge>(challengeResponse);
						}
					}
					catch(Exception e)
					{
						UnityEngine.Debug.LogException(e);
						onFail(status, e.Message);
						return;
					}

					onSuccess( challenge, tryAgain );

				}
				else
				{
					string message = response.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!");
					onFail( status, message );
				}
			});
		}

		public void GetBadges( System.Action<Badges> onSuccess, Client.RequestFailedDelegate onFail )
		{
			Dictionary<string, object> input = new Dictionary<string, object>();
			
			client.SendRequest("pvp/getbadges", input, delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status)
			{
				if( success )
				{
					Badges badges = null;
					try
					{
						// Mapping errors are logged and the full exception text goes to onFail.
						badges = ObjectMapper.Map<Badges>(responseData);
					}
					catch(Exception e)
					{
						UnityEngine.Debug.LogException(e);
						onFail(status, e.ToString());
						return;
					}

					// onSuccess fires only for a non-null result.
					if( badges != null )
					{
						onSuccess(badges);
					}
				}
				else
				{
					string message = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					if( onFail != null )
					{
						onFail( status, message );
					}
				}
			});
		}

		public void ClearBadges( System.Action onSuccess, Client.RequestFailedDelegate onFail )
		{
			Dictionary<string, object> input = new Dictionary<string, object>();

			// Sends an empty body. Success carries no data back.
			client.SendRequest("pvp/clearbadges", input, delegate(IDictionary<string, object> responseData, bool success, ResponseStatus status)
			                   {
				if( success )
				{
					if( onSuccess != null )
					{
						onSuccess();
					}
				}
				else
				{
					string message = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					if( onFail != null )
					{
						onFail( status, message );
					}
				}
			});
		}

		public void Poll()
		{
			// Polls only the shared client. Pollables returned by GetLevels need their own Poll
			// calls.
			client.Poll ();
		}

		/// <summary>
		/// Mapping target for the getlevels reply, which fills the levels list.
		/// </summary>
		public class GetLevelsResponse
		{
			public List<Level> levels;
		}

		/// <summary>
		/// Mapping target for the claimreward reply. Fields come in old and new pairs, alongside
		/// the exp breakdown and a won flag.
		/// </summary>
		public class Reward
		{
			public long oldLevel;
			public long oldParagon;
			public double oldLevelProgress;
			public long oldLevelExperience;
			public long oldLevelExperienceLeft;
			public long newLevel;
			public long newParagon;
			public double newLevelProgress;
			public long newLevelExperience;
			public long newLevelExperienceLeft;
			public long maxLevel;
			public long expScore;
			public long expFinishBonus;
			public long expWinBonus;
			public double expMultiplier;
			/// <summary>
			/// The only nullable field here, and the only one tagged OptionalField.
			/// </summary>
			[OptionalField]
			public double? expBonusMultiplier;
			public long expTotal;
			public bool won;
		}

		/// <summary>
		/// Mapping target for both XP boost replies. It has the same old and new pairs as Reward,
		/// without the score, bonus and won fields.
		/// </summary>
		public class PurchaseReward
		{
			public long oldLevel;
			public long oldParagon;
			public double oldLevelProgress;
			public long oldLevelExperience;
			public long oldLevelExperienceLeft;
			public long newLevel;
			public long newParagon;
			public double newLevelProgress;
			public long newLevelExperience;
			public long newLevelExperienceLeft;
			public long maxLevel;
			public double expMultiplier;
			[OptionalField]
			public double? expBonusMultiplier;
			public long expTotal;
		}

		/// <summary>
		/// Built by hand in GetProgressions, one per user id key, rather than mapped.
		/// </summary>
		public class Progression
		{
			public string userId;
			public long level;
			public double levelProgress;
		}

		/// <summary>
		/// Mapping target for the getbadges reply, holding two counts.
		/// </summary>
		public class Badges
		{
			public long numberOfInvites;
			public long numberOfReciprocations;
		}
	}
}
