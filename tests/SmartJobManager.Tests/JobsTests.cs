// Held jobs (popover, account and project selection, print, print all, delete, delete all, idle checker) and the
// server's questions after printing, driven through the running program against the stand-in server.
using System.Collections.ObjectModel;
using System.Reflection;
using AppKit;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Library.Session;
using FennoNo.SmartJobManager.Library.ViewModels;
using FennoNo.SmartJobManager.Mac;
using Foundation;
using Newtonsoft.Json;
using Xunit;

namespace SmartJobManager.Tests
{
	public class JobsTests : IDisposable
	{
		const BindingFlags Private = BindingFlags.Static | BindingFlags.NonPublic;
		readonly TestServer server = TestServer.Instance;
		readonly TestApp app = TestApp.Instance;

		/// <summary>Leaves the program as the test found it also when the test fails: nobody logged in, no job held, no
		/// popover shown.</summary>
		public void Dispose()
		{
			SessionManager.UserSession?.Logout();
			Assert.True(app.Until(() => JobManager.JobCount == 0));
			app.Run(() => FennoNo.SmartJobManager.Mac.Control.MenuBarIcon.CurrentMenuBarIcon.HidePopover());
		}

		void Login(string username = "root")
		{
			if (!SessionManager.IsConnected)
				SessionManager.Connect().Wait();
			Assert.True(SessionManager.IsConnected);
			var user = ApiCallerAccessor.Caller.GetUser(username, true).Result;
			app.Run(() => SessionManager.CreateUserSession(user, TimeSpan.FromMinutes(10)));
			app.Drain();
			server.Drain();
		}

		/// <summary>Logging out ends the user session, which deletes the jobs still held. It runs off the main thread: a
		/// print or delete still raising its list change holds the jobs' lock while it waits for the main thread.</summary>
		void Logout()
		{
			SessionManager.UserSession?.Logout();
			Assert.True(app.Until(() => JobManager.JobCount == 0));
			Assert.Equal("no held jobs", server.Command("jobs"));
		}

		JobNotificationViewController JobPopover()
		{
			Assert.NotNull(app.WaitFor("popover shown: JobNotificationViewController"));
			return app.Get(() => (JobNotificationViewController)NSApplication.SharedApplication.FrontTarget);
		}

		static NSTableView Table(NSObject controller, string name) => (NSTableView)controller.ValueForKey(new NSString(name));

		string Printed(string name) => server.WaitFor(l => l.StartsWith("printed job") && l.Contains($"'{name}'"));

		/// <summary>The handlers on a static event of a class.</summary>
		static Delegate[] Handlers(Type type, string name) => ((Delegate)type.GetField(name, Private).GetValue(null))?.GetInvocationList() ?? new Delegate[0];

		[Fact]
		public void AccountThenProjectSelectionPrintsWithBoth()
		{
			Login();
			server.Command("job root 2 Report 3");
			var popover = JobPopover();
			Assert.True(app.Until(() => NSStatusBar.SystemStatusBar.Icon.Button.Image.Name == "branoTor_alert"));
			Assert.True(app.Get(() => popover.IsAccountSelectionScreenActive && popover.IsForwardVisible && !popover.IsPrintVisible));
			app.Do("select AccountTable 1");
			app.Do("click NextButtonClicked:");
			Assert.True(app.Get(() => !popover.IsAccountSelectionScreenActive && popover.IsBackVisible && popover.IsPrintEnabled));
			// "re": contained in all three, the start of one name, of no code
			var projects = Table(popover, "ProjectTable");
			app.Do("type ProjectSearchChanged: re");
			app.Do("click StartsWithRadio");
			Assert.True(app.Until(() => projects.RowCount == 1));
			app.Do("click CodeRadio");
			Assert.True(app.Until(() => projects.RowCount == 0));
			app.Do("click CodeOrNameRadio");
			Assert.True(app.Until(() => projects.RowCount == 1));
			app.Run(() => ((NSButton)projects.Rows[0][0].Subviews[0]).PerformClick(null));
			Assert.NotNull(server.WaitFor(l => l.Contains("PATCH /api/v2/projects/3 -> 200")));
			app.Do("select ProjectTable 0");
			app.Do("click PrintButtonClicked:");
			Assert.EndsWith("account quota-root, project R-010", Printed("Report"));
			Assert.NotNull(app.WaitFor("popover closed: JobNotificationViewController"));
			ApiCallerAccessor.Caller.UpdateProject(3, false).Wait();
			app.Run(() => { SessionManager.CurrentSession.SearchMode = 0; SessionManager.CurrentSession.ProjectSearch = null; });
			Logout();
		}

		/// <summary>A project search whose request fails (nothing listens where the caller sends it) empties the list and
		/// leaves the program running; once that caller is disposed, the next search that the server answers fills it again.</summary>
		[Fact]
		public void AFailedProjectSearchShowsAnEmptyList()
		{
			Login();
			server.Command("job root 2 Plan 2");
			var popover = JobPopover();
			app.Do("click NextButtonClicked:");
			var projects = Table(popover, "ProjectTable");
			var field = typeof(ApiCallerAccessor).GetField("_caller", Private);
			var caller = ApiCallerAccessor.Caller;
			var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse(server.Address), 0);
			listener.Start();
			var closedPort = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			var refused = new FennoNoApiCaller($"https://{server.Address}:{closedPort}", "/api/v2/");
			field.SetValue(null, refused);
			try
			{
				app.Do("type ProjectSearchChanged: R-");
				Assert.True(app.Until(() => projects.RowCount == 0));
			}
			finally
			{
				field.SetValue(null, caller);
				refused.Dispose();
			}
			app.Do("type ProjectSearchChanged: re");
			Assert.True(app.Until(() => projects.RowCount == 3));
			Logout();
		}

		[Fact]
		public void PrintAllDeleteAndDeleteAll()
		{
			Login();
			server.Command("job root 1 First 1");
			var popover = JobPopover();
			server.Command("job root 1 Second 2");
			Assert.True(app.Until(() => JobManager.JobCount == 2 && popover.Model.IsApplyToAllVisible));
			app.Do("select AccountTable 0");
			app.Do("check ApplyToAll");
			Assert.True(app.Get(() => popover.Model.ApplyToAllJobsSelected));
			app.Do("click NextButtonClicked:");
			app.Do("select ProjectTable 0");
			server.Drain();
			app.Do("click PrintButtonClicked:");
			Assert.NotNull(Printed("First"));
			Assert.NotNull(Printed("Second"));
			Assert.True(app.Until(() => JobManager.JobCount == 0));

			server.Command("job root 1 Lone 1");
			JobPopover();
			app.Do("click DeleteButtonClicked:");
			Assert.True(app.Until(() => JobManager.JobCount == 0));
			Assert.Equal("no held jobs", server.Command("jobs"));

			server.Command("job root 1 Third 1");
			JobPopover();
			server.Command("job root 1 Fourth 1");
			Assert.True(app.Until(() => JobManager.JobCount == 2));
			app.Do("check ApplyToAll");
			server.Drain();
			app.Do("click DeleteButtonClicked:");
			Assert.True(app.Until(() => JobManager.JobCount == 0));
			Assert.NotNull(server.WaitFor(l => l.Contains("/jobs/delete"))); // the jobs leave the list before the server deletes them
			Assert.Equal("no held jobs", server.Command("jobs"));
			Logout();
		}

		/// <summary>Turns the server's quota, credit and projects on or off and makes the program read the server's info
		/// again, after a reload already under way.</summary>
		void Options(string state)
		{
			foreach (var option in new[] { "quota", "credit", "projects" })
				server.Command($"option {option} {state}");
			lock (typeof(ServerInfoModel).GetField("lockobject", Private).GetValue(null))
				ServerInfoModel.CallUpdateServerInfo();
		}

		/// <summary>Without accounts and projects nothing is to be chosen: the job is printed without the popover.</summary>
		[Fact]
		public void NoChoicePrintsWithoutThePopover()
		{
			Login();
			Options("off");
			try
			{
				server.Command("job root 1 Quiet 1");
				Assert.EndsWith("account -", Printed("Quiet"));
				Assert.Null(app.WaitFor(l => l.StartsWith("popover shown: JobNotification"), 1));
			}
			finally
			{
				Options("on");
			}
			Logout();
		}

		/// <summary>Jobs still pending after the idle time are deleted; so are they when the program ends.</summary>
		[Fact]
		public void IdleCheckerAndExitDeletePendingJobs()
		{
			var timer = (System.Timers.Timer)typeof(SessionManager).GetProperty("idleCheckerTimer", Private).GetValue(null);
			Login();
			server.Command("job root 1 Idle 1");
			JobPopover();
			// one tick: ticks every half second would each hold a pool thread waiting for the server's delete and starve it
			timer.AutoReset = false;
			timer.Interval = 500;
			try
			{
				Assert.NotNull(app.WaitFor("popover closed: JobNotificationViewController"));
				Assert.True(app.Until(() => JobManager.JobCount == 0 && SessionManager.UserSession == null));
			}
			finally
			{
				timer.Interval = 300000;
				timer.AutoReset = true;
			}
			Assert.Equal("no held jobs", server.Command("jobs"));

			Login();
			server.Command("job root 1 Exit 1");
			JobPopover();
			app.Run(() => NSApplication.SharedApplication.Delegate.WillTerminate(null));
			Assert.Equal("no held jobs", server.Command("jobs"));
			Logout();
		}

		/// <summary>Jobs of another owner are dropped; an all-hidden question is answered without a popover.</summary>
		[Fact]
		public void OtherOwnersJobsAreDroppedAndHiddenQuestionsAnsweredSilently()
		{
			Login("alice");
			var id = int.Parse(server.Command("job root 4 Tagged 1").Split(' ')[2]);
			JobManager.RefreshJobs(true).Wait(); // as the RefreshJobs packet does
			Assert.Equal(0, JobManager.JobCount);
			var response = ApiCallerAccessor.Caller.PrintJobs(new List<int> { id }, "root", null, "credit").Result;
			Assert.Single(response.Scripts);
			Assert.True(QuestionManager.ManageQuestionsAsync(response).Result);
			Assert.EndsWith("answers {\"2\":{\"1\":\"auto\"}}", Printed("Tagged"));
			Assert.Null(app.WaitFor(l => l.StartsWith("popover shown"), 1));
			Logout();
		}

		[Fact]
		public void QuestionsAreAskedAnsweredAndTheJobPrinted()
		{
			var listeners = Handlers(typeof(QuestionRadioItemController), "QuestionAnswered").Length;
			Login();
			server.Command("job root 3 Asked 1");
			JobPopover();
			app.Do("click NextButtonClicked:");
			app.Do("click PrintButtonClicked:");
			Assert.NotNull(app.WaitFor("popover shown: UserInteractionViewController"));
			Assert.True(QuestionManager.IsQuestionDisplayed);
			var lines = app.Show();
			Assert.Contains(lines, l => l.Contains("InputFieldsCollection: 1 items"));
			Assert.Contains(lines, l => l.Contains("QuestionFieldsCollection: 2 items"));
			app.Do("click RadioButton 1");
			Assert.Contains(app.Show(), l => l.Trim() == "RadioButton: [x] Research");
			app.Do("click QuestionButtonClicked: 1");
			// The server's answer asks the next question the same way.
			Assert.NotNull(app.WaitFor("popover shown: UserInteractionViewController"));
			Assert.Contains(app.Show(), l => l.Contains("QuestionFieldsCollection: 1 items"));
			Assert.Equal(1, JobManager.JobCount);
			app.Do("click QuestionButtonClicked:");
			Assert.EndsWith("answers {\"1\":{\"1\":\"\",\"2\":\"research\",\"3\":null,\"4\":true},\"6\":{\"1\":true}}", Printed("Asked"));
			Assert.True(app.Until(() => JobManager.JobCount == 0));
			Assert.Equal(listeners, Handlers(typeof(QuestionRadioItemController), "QuestionAnswered").Length); // the answered list let go
			Logout();
		}

		/// <summary>Questions put away by a click on the icon leave the job held and come back on the next click; the
		/// session's end closes them unanswered, so no answer is sent and the job goes with the session.</summary>
		[Fact]
		public void ClosedQuestionsLeaveTheJobHeldUntilTheSessionEnds()
		{
			Login();
			server.Command("job root 3 Closed 1");
			JobPopover();
			app.Do("click NextButtonClicked:");
			app.Do("click PrintButtonClicked:");
			Assert.NotNull(app.WaitFor("popover shown: UserInteractionViewController"));
			app.Do("icon");
			Assert.NotNull(app.WaitFor("popover closed: UserInteractionViewController"));
			Assert.EndsWith("'Closed' submitter root owner 1 queue 3 1 pages price 0.1", server.Command("jobs"));
			app.Do("icon");
			Assert.NotNull(app.WaitFor("popover shown: UserInteractionViewController"));
			server.Drain();
			Logout();
			Assert.True(app.Until(() => !QuestionManager.IsQuestionDisplayed));
			Assert.Null(server.WaitFor(l => l.Contains("/script"), 1));
		}

		/// <summary>A job gone from the server while its question is shown: the answer is refused with 205 and the job reset.</summary>
		[Fact]
		public void AnswerForAGoneJobResetsIt()
		{
			Login();
			server.Command("job root 3 Gone 1");
			var popover = JobPopover();
			var reset = false;
			app.Run(() => popover.Model.ShowedJob.Job.JobReseted += (s, e) => reset = true);
			app.Do("click NextButtonClicked:");
			app.Do("click PrintButtonClicked:");
			Assert.NotNull(app.WaitFor("popover shown: UserInteractionViewController"));
			ApiCallerAccessor.Caller.DeleteJobs(new List<int> { popover.Model.ShowedJob.Id }).Wait();
			app.Do("click QuestionButtonClicked: 1");
			Assert.True(app.Until(() => reset));
			Assert.DoesNotContain(popover, Handlers(typeof(JobManager), "CurrentJobUpdated").Select(d => d.Target)); // the reset closed it
			Assert.Equal(1, JobManager.JobCount);
			JobPopover(); // the reset job is shown again; a logout while its popover is being built meets a half-built controller
			Logout();
		}

		/// <summary>A server busy while the answer is sent gets a few more tries; then PrintAll passes its refusal on to
		/// the caller, as Print does, and the job stays held.</summary>
		[Fact]
		public void PrintAllPassesOnAnAnswerRefusedByABusyServer()
		{
			Login();
			server.Command("job root 3 Busy 1");
			var popover = JobPopover();
			var print = JobManager.PrintAll(app.Get(() => popover.Model.ShowedJob.Job), "root", null, "credit");
			Assert.NotNull(app.WaitFor("popover shown: UserInteractionViewController"));
			server.Command("busy on");
			try
			{
				app.Do("click QuestionButtonClicked: 1");
				var refused = Assert.Throws<AggregateException>(() => print.Wait(TimeSpan.FromSeconds(40)));
				Assert.Equal(System.Net.HttpStatusCode.ServiceUnavailable, ((FennoNo.SmartJobManager.Library.SmartJobManagerApiException)refused.InnerException).StatusCode);
			}
			finally
			{
				server.Command("busy off");
			}
			Assert.Equal(1, JobManager.JobCount);
			Logout();
		}

		/// <summary>A refresh whose session ends while the server is busy keeps only the jobs of owner 4, with no session
		/// to compare the others with.</summary>
		[Fact]
		public void ARefreshOutlivingItsSessionKeepsNoJobOfAnOwner()
		{
			Login("alice");
			var id = int.Parse(server.Command("job root 1 Late 1").Split(' ')[2]);
			// the refresh the job's packet starts is past its requests, so no retry of it outlives the test
			Assert.NotNull(server.WaitFor(l => l.Contains("GET /api/v3/users/2/accounts")));
			server.Command("busy on");
			var refresh = JobManager.RefreshJobs(false);
			try
			{
				Assert.NotNull(server.WaitFor(l => l.Contains("GET /api/v3/jobs/paused") && l.EndsWith("-> 503")));
				SessionManager.Disconnect();
			}
			finally
			{
				server.Command("busy off");
			}
			refresh.Wait();
			Assert.Equal(0, JobManager.JobCount);
			ApiCallerAccessor.Caller.DeleteJobs(new List<int> { id }).Wait();
		}

		/// <summary>A multi-select answer holds every checked item, also those scrolled out of view.</summary>
		[Fact]
		public void MultiSelectAnswerKeepsItemsScrolledOutOfView()
		{
			var field = new MultiSelectField { Type = FieldTypes.MultiSelect, Items = new[] { "a", "b", "c" }.Select(v => new MultiSelectFieldItem { Name = v, Value = v }).ToList() };
			app.Run(() =>
			{
				var list = new QuestionListItemController();
				_ = list.View;
				list.AssignQuestionFieldModel(new FennoNo.SmartJobManager.Mac.ViewModels.FieldViewModel(field));
				var collection = (NSCollectionView)list.ValueForKey(new NSString("ListFieldItemCollection"));
				var items = collection.VisibleItems;
				((NSButton)items[0].ValueForKey(new NSString("CheckBox"))).PerformClick(null);
				// the first item scrolls out of view
				((List<NSCollectionViewItem>)typeof(NSCollectionView).GetField("items", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(collection)).RemoveAt(0);
				((NSButton)items[2].ValueForKey(new NSString("CheckBox"))).PerformClick(null);
				list.Dispose();
			});
			Assert.Equal(new object[] { "a", "c" }, (object[])field.Value);
		}

		static Job NewJob(int id, string etag, int minutes, int owner = 1, string account = null, bool project = false, int pages = 1,
			int copies = 1, int paper = 5, bool? duplex = false, double? price = 1)
		{
			var job = new Job { Id = id, Etag = etag, DateSql = DateTime.Today.AddMinutes(minutes), Owner = new JobOwner { Id = owner }, PaymentAccount = account,
				PageCount = pages, ColorCount = pages / 2, Copies = copies, Paper = paper, Duplex = duplex, PriceRange = price == null ? null : new Price { Min = price.Value, Max = price.Value * 2 } };
			if (project)
				job.RequiredActions.Add(Job.RequiredAction.Project);
			return job;
		}

		/// <summary>Runs the action on a job list of JobManager's own, with no popover passes, and puts the real one back.</summary>
		static void WithJobs(ObservableCollection<Job> jobs, Action action)
		{
			var field = typeof(JobManager).GetField("_jobsNeedingAction", Private);
			Assert.Equal(0, JobManager.JobCount);
			field.SetValue(null, jobs);
			try { action(); }
			finally { field.SetValue(null, null); }
		}

		[Fact]
		public void AddJobsMergesTheServerList()
		{
			var one = NewJob(1, "a", 1);
			var two = NewJob(2, "b", 2);
			var jobs = new ObservableCollection<Job> { one, two, NewJob(3, "x", 3) };
			var fromServer = new List<Job> { NewJob(1, "c", 1, price: 5), NewJob(2, "b", 2, price: 7), NewJob(4, "d", 4) };
			WithJobs(jobs, () =>
			{
				typeof(JobManager).GetMethod("AddJobs", Private).Invoke(null, new object[] { fromServer });
				var merged = ((ObservableCollection<Job>)typeof(JobManager).GetField("_jobsNeedingAction", Private).GetValue(null)).ToList();
				Assert.Equal(new[] { 4, 2, 1 }, merged.Select(x => x.Id));
				Assert.Same(fromServer[0], merged[2]);
				Assert.Same(two, merged[1]);
				Assert.Equal(7, two.PriceRange.Min);
			});
		}

		[Fact]
		public void MultipleJobsInfoSumsMixedJobs()
		{
			var jobs = new ObservableCollection<Job> { NewJob(1, "a", 1, pages: 3, copies: 2, duplex: true), NewJob(2, "b", 2, pages: 5, paper: 6, price: null), NewJob(3, "c", 3, price: 2) };
			WithJobs(jobs, () =>
			{
				var info = JobManager.MultipleJobsInfo;
				Assert.Equal(6 + 5 + 1, info.PageCount);
				Assert.Equal(2 + 2 + 0, info.ColorCount);
				Assert.Equal(-1, info.Paper);
				Assert.Null(info.Duplex);
				Assert.Equal((3, 6), (info.PriceRange.Min, info.PriceRange.Max));
			});
		}

		[Theory]
		[InlineData(1, null, false, true)]
		[InlineData(2, null, false, false)]
		[InlineData(1, "credit", false, false)]
		[InlineData(1, null, true, false)]
		public void JobCompatibleNeedsSameOwnerAccountAndProjectNeed(int owner, string account, bool project, bool compatible)
		{
			Assert.Equal(compatible, JobManager.JobCompatible(NewJob(1, "a", 1), NewJob(2, "b", 2, owner, account, project)));
		}

		[Theory]
		[InlineData(null, 1, false, false)]
		[InlineData(null, 1, true, true)]
		[InlineData(null, 2, false, true)]
		[InlineData("credit", 2, false, false)]
		public void AccountSelectionRule(string paymentAccount, int count, bool limitReached, bool needed)
		{
			var accounts = Enumerable.Range(0, count).Select(i => (IAccountModel)new AccountViewModel("r" + i, "n", "0", "credit", limitReached)).ToList();
			Assert.Equal(needed, JobManager.NeedAccountSelection(NewJob(1, "a", 1, account: paymentAccount), false, accounts));
		}

		[Theory]
		[InlineData(true, 2, true)]
		[InlineData(true, 1, false)]
		[InlineData(false, 2, false)]
		public void ProjectSelectionRule(bool enabled, int count, bool needed)
		{
			var projects = Enumerable.Range(0, count).Select(i => new Project { Id = i }).ToList();
			Assert.Equal(needed, JobManager.NeedProjectSelection(NewJob(1, "a", 1), false, enabled, projects));
		}

		/// <summary>Each field type's answer as the popover leaves it: text kept, list choice, clicked button true, others null.</summary>
		[Fact]
		public void AnswersTakeEachFieldsValue()
		{
			var json = "[{\"id\":1,\"fields\":[{\"id\":1,\"type\":500,\"value\":\"note\"},{\"id\":2,\"type\":501,\"value\":\"sales\",\"items\":[]},"
				+ "{\"id\":3,\"type\":502,\"value\":false},{\"id\":4,\"type\":504,\"value\":false},{\"id\":5,\"type\":505,\"value\":\"h\"}]}]";
			_ = ApiCallerAccessor.Caller;
			var questions = JsonConvert.DeserializeObject<Questions>(json);
			var fields = questions[0].Fields;
			Assert.IsType<ButtonField>(fields[3]);
			fields[1].Value = "support";
			fields[3].Value = true;
			Assert.Equal("{\"1\":{\"1\":\"note\",\"2\":\"support\",\"3\":null,\"4\":true,\"5\":\"h\"}}", JsonConvert.SerializeObject(questions.Answers));
		}
	}
}
