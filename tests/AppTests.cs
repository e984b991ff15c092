/*
 * Drives the whole app through the TestPhone helpers: each test calls Start to launch MainActivity
 * over a folder of actor files, then feeds taps, picker answers, Back presses and frame ticks. It
 * checks the page, the OpenGL scene state and pixel counts of the drawn frame. MainPage.page and
 * Application.Current.MainPage are read again after each step, because navigation replaces the
 * page and a reference taken earlier points at the old one. Output gathers alerts, permission
 * requests and loaded pages as text, and the tests search it with Contains.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Android;
using GarsaNex.Droid;
using Xamarin.Forms;
using Xunit;
using static GarsaNex.Tests.TestPhone;

namespace GarsaNex.Tests
{
    /// <summary>The app's jobs, each from MainActivity's start on the phone stand-in.</summary>
    public class AppTests
    {
        /// <summary>
        /// Script shared by several tests: a camera ending in arc, a light position and three
        /// actors, two by bare name and one by .gltf file, so one scene runs both actor readers.
        /// </summary>
        const string Scene = "camera=0 -10 3 0 0 2 arc\nlight=0 -5 5\nactor=\"Walker\"\nactor=\"Robot\"\nactor=\"Box.gltf\"\n";

        [Fact]
        public void TitleSceneDrawsFigureMouthAndSign()
        {
            Start(SampleActors());
            MyOpenGL gl = MainPage.page.mygl;
            Assert.IsType<Scene0>(gl.Scene);
            // Nine shapes and a transform animation on the first local shape are what the title
            // builds; these counts break if the title's content changes.
            Assert.Equal(9, gl.Shapes.Count);
            Assert.Equal(141, gl.Set[0].type);
            Assert.NotNull(gl.LocalShapes[0].tanim);
            Assert.True(MainPage.page.FindByName<Button>("HelpButton").IsVisible);
            Assert.True(MainPage.page.FindByName<Button>("RecordButton").IsVisible);

            // The face disk is orange, the mouth magenta; the mouth swings frame by frame.
            Assert.True(Orange() > 10000);
            // Magenta is taken as strong red and blue with green under 8, so the orange pixels of
            // the face are not counted.
            Assert.True(Count((r, g, b) => r > 100 && b > 100 && g < 8) > 500);
            // Shapes[8] is the mouth: its first pose value is sampled, and three frame ticks must
            // change it.
            float mouth = gl.Shapes[8].pose(0);
            Frames(3);
            Assert.NotEqual(mouth, gl.Shapes[8].pose(0));
        }

        [Fact]
        public void EmptyActorsFolderAlertsThenThePickerGrantsIt()
        {
            // With no actor files under the given path, the app alerts and asks for a folder; the
            // picker's grant still leaves the expected tree URI in actorsUri.
            var activity = Start(new (string, byte[])[0], "Download/ISD_Projects/3D_Animation");
            Assert.Contains("Allow: Select Game...", Output.ToString());
            Assert.Contains("Pick a folder", Output.ToString());
            Assert.Equal(MainActivity.actorUriString, activity.actorsUri.ToString());

            // A second Start with files present reaches the same URI without any Allow alert.
            var granted = Start(SampleActors());
            Assert.DoesNotContain("Allow:", Output.ToString());
            Assert.Equal(MainActivity.actorUriString, granted.actorsUri.ToString());
        }

        [Fact]
        public void MediaPermissionIsAskedOnceAndGranted()
        {
            var activity = Start(SampleActors());
            // Start itself asks for the image permission; asking again returns Granted without a
            // new request, which the Single count over the Output lines proves.
            Assert.Contains("Permission requested: android.permission.READ_MEDIA_IMAGES", Output.ToString());
            Assert.Equal("Granted", activity.CheckAndRequestMediaPermission().Result.ToString());
            Assert.Single(Output.ToString().Split('\n').Where(l => l.StartsWith("Permission requested")));
        }

        [Fact]
        public void PickedSceneLoadsAndPlaysEveryKindOfActor()
        {
            Start(SampleActors());
            // Before a script plays, the title draws no pure red, green or blue pixels, so the
            // counts after PlayScene come from the three actors.
            Assert.Equal(0, Red() + Green() + Blue());
            PlayScene("play.scn", Scene);
            MyOpenGL gl = MainPage.page.mygl;
            Assert.IsType<ScriptedScene>(gl.Scene);
            Assert.Equal(3, gl.LocalShapes.Count);
            Assert.True(Red() > 500);
            Assert.True(Blue() > 500);
            Assert.True(Green() > 500);

            // The vertex animation steps its frames; the transform animation moves its parts.
            int frame = gl.LocalShapes[0].vanim.currentFrame;
            // The Walker's frame index and the y translation of the gltf actor's first part are
            // sampled before one tick, and both must differ after it.
            float z = gl.LocalShapes[2].tanim.shapes[0].pose(10);
            Frames(1);
            Assert.NotEqual(frame, gl.LocalShapes[0].vanim.currentFrame);
            Assert.NotEqual(z, gl.LocalShapes[2].tanim.shapes[0].pose(10));
        }

        [Fact]
        public void PickedFileThatIsNotAScnAlerts()
        {
            Start(SampleActors());
            File.WriteAllText(Actors + "notes.txt", "hello");
            // The picker answer is queued before the tap on the scene that opens the picker; a
            // file without the .scn ending alerts and leaves the title scene in place.
            Answer("Download/ISD_Projects/3D_Animation/notes.txt");
            Tap(240, 400);
            Frames(2);
            Assert.Contains("Error:  Not a .scn file", Output.ToString());
            Assert.IsType<Scene0>(MainPage.page.mygl.Scene);
        }

        [Fact]
        public void ChainPlaysTheNextSceneWhenTheRangeEnds()
        {
            Start(SampleActors());
            File.WriteAllText(Actors + "next.scn", "camera=5 -5 2 0 0 1 arc\nactor=\"Walker\"\n");
            // first.scn plays only frames 1 to 2 and then chains; three ticks finish the range and
            // load next.scn, whose camera and single actor replace the first scene's.
            PlayScene("first.scn", "camera=0 -10 3 0 0 2 arc\nactor=\"Walker\"\nframes=1 2\nchain=\"next.scn\"\n");
            Frames(3);
            MyOpenGL gl = MainPage.page.mygl;
            // The seventh camera value 0 comes from the word arc.
            Assert.Equal(new float[] { 5, -5, 2, 0, 0, 1, 0 }, gl.Camera);
            Assert.Single(gl.LocalShapes);
        }

        [Fact]
        public void BackReturnsToTitleAndQuitsFromIt()
        {
            var activity = Start(SampleActors());
            PlayScene("play.scn", Scene);
            // The playing page is kept because Back builds a new title page, so identity rather
            // than type shows the swap.
            MainPage playing = MainPage.page;
            Phone.Back();
            Frames(2);
            Assert.NotSame(playing, Application.Current.MainPage);
            Assert.IsType<Scene0>(((MainPage)Application.Current.MainPage).mygl.Scene);
            Assert.True(Orange() > 10000);
            // The first Back only leaves the scene; the activity finishes on the second Back, from
            // the title.
            Assert.False(activity.IsFinishing);

            Phone.Back();
            Assert.True(activity.IsFinishing);
        }

        [Fact]
        public void DragOrbitsTheCameraRoundItsTarget()
        {
            Start(SampleActors());
            PlayScene("play.scn", Scene);
            MyOpenGL gl = MainPage.page.mygl;
            // A drag of 100 pixels right and 20 up with one tick in between: the target stays at
            // (0, 0, 2) while the eye swings off x = 0.
            Phone.Press(240, 400);
            Phone.Move(340, 380);
            Frames(1);
            Phone.Release(340, 380);
            Assert.Equal(new float[] { 0, 0, 2 }, gl.Camera.Skip(3).Take(3));
            Assert.NotEqual(0, gl.Camera[0], 2);
            // An arc orbit keeps the eye's distance from the target: the start eye (0, -10, 3)
            // lies (0, -10, 1) from the target, about 10.05, checked to three places.
            float distance = new OpenTK.Vector3(gl.Camera[0], gl.Camera[1], gl.Camera[2] - 2).Length;
            Assert.Equal(new OpenTK.Vector3(0, -10, 1).Length, distance, 3);
        }

        [Fact]
        public void HelpButtonShowsTheHelpPageOfTheLanguage()
        {
            Start(SampleActors());
            // (435, 45) is the help button; under the default culture it loads the English page
            // local-E.html.
            Tap(435, 45);
            Frames(1);
            Assert.Contains("file:///android_asset/local-E.html", Output.ToString());
            Assert.Contains("Drag on the scene to turn the camera", Output.ToString());
            Assert.IsType<HelpPage>(Application.Current.MainPage.Navigation.ModalStack.Last());

            // Back closes the modal help page and leaves the modal stack empty.
            Phone.Back();
            Assert.Empty(Application.Current.MainPage.Navigation.ModalStack);

            var culture = CultureInfo.CurrentUICulture;
            // Under Japanese UI culture the same tap loads local.html with Japanese text; the
            // finally block restores the culture so later tests see the default.
            CultureInfo.CurrentUICulture = new CultureInfo("ja-JP");
            try
            {
                Tap(435, 45);
                Assert.Contains("file:///android_asset/local.html", Output.ToString());
                Assert.Contains("シーンをドラッグするとカメラが回ります", Output.ToString());
            }
            finally
            {
                CultureInfo.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void RecordingWritesFramesUntilStopRecording()
        {
            Start(SampleActors());
            string dir = XPLib.FDefaultDir();
            // Recorded frames go to XPLib.FDefaultDir; clearing it first means every file counted
            // below comes from this test.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);

            // A scene that reaches stopRecording while nothing records, then Back to the title.
            PlayScene("stop.scn", "actor=\"Walker\"\nframes=1 1\nstopRecording=yes\n");
            // The flag is static on Scene, so it outlives this scene, yet the recording below
            // still runs until its own stopRecording range.
            Assert.True(GarsaNex.Scene.stopRecording);
            Phone.Back();
            Frames(2);

            // A record press whose pick is cancelled writes nothing from the title.
            Answer("");
            // (45, 45) is the record button; with the empty answer the pick is cancelled and no
            // frame directory appears.
            Tap(45, 45);
            Frames(3);
            Assert.False(Directory.Exists(dir));

            // Three passes of three frames, then the first frame of the stopRecording range.
            File.WriteAllText(Actors + "rec.scn", "actor=\"Walker\"\nframes=1 3\nrepeat=3\nframes=1 3\nstopRecording=yes\n");
            // Ten files are expected: frames 1 to 3 played three times make 9, plus the first
            // frame of the stopRecording range; 14 ticks leave spare frames after recording stops.
            Answer("Download/ISD_Projects/3D_Animation/rec.scn");
            Tap(45, 45);
            Assert.True(MainPage.page.mygl.recording);
            Frames(14);
            Assert.False(MainPage.page.mygl.recording);
            Assert.Equal(10, Directory.GetFiles(dir, "*.bmp").Length);
            // Each file is a BMP: 54 header bytes, then 4 bytes per pixel over the phone width and
            // 750 rows.
            byte[] bmp = File.ReadAllBytes(Path.Combine(dir, "frame00000.bmp"));
            Assert.Equal((byte)'B', bmp[0]);
            Assert.Equal(54 + Phone.Width * 750 * 4, bmp.Length);
        }

        [Fact]
        public void SleepFreesGLAndTheNextFrameDrawsAgain()
        {
            Start(SampleActors());
            // SendSleep frees the GL state; the next frame tick must set it up again before it can
            // draw the orange face.
            Application.Current.SendSleep();
            Assert.False(MainPage.page.mygl.IsInitialized);
            Frames(1);
            Assert.True(MainPage.page.mygl.IsInitialized);
            Assert.True(Orange() > 10000);
        }

        [Fact]
        public void ActorFilesAreReadOnceAndServedFromTheCache()
        {
            var activity = Start(SampleActors());
            // The first reads fill the cache; the files are then overwritten on disk, yet the same
            // text and the very same byte array come back, and an unknown name gives null.
            string text = activity.GetTextResource("Walker.ddh");
            byte[] data = activity.GetBinaryResource("Walker.dat");
            File.WriteAllText(Actors + "Walker.ddh", "changed");
            File.WriteAllText(Actors + "Walker.dat", "changed");
            Assert.Equal(text, activity.GetTextResource("Walker.ddh"));
            Assert.Same(data, activity.GetBinaryResource("Walker.dat"));
            Assert.Null(activity.GetTextResource("Nobody.ddh"));
        }
    }
}
