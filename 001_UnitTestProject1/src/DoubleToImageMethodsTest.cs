using DoubleToImage;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace UnitTestProject1
{
    [TestClass]
    public class DoubleToImageMethodsTest
    {
        private TestContext testContextInstance;

        /// <summary>
        ///Gets or sets the test context which provides
        ///information about and functionality for the current test run.
        ///</summary>
        public TestContext TestContext
        {
            get
            {
                return testContextInstance;
            }
            set
            {
                testContextInstance = value;
            }
        }

        /// <summary>
        ///A test for LoadFromFile
        ///</summary>
        public void LoadFromFileTestHelper<T>()
        {
            // The bitmap is read from the test deployment folder, so it must be deployed with the
            // run; TestContext is set by MSTest before the test runs.
            string path = TestContext.DeploymentDirectory + @"\test2.bmp";
            T[][][] returnVal;

            // The test passes if loading does not throw; the returned array is not checked.
            returnVal = DoubleToImageMethods.LoadFromFile<T>(path);

        }

        [TestMethod()]
        public void LoadFromFileTest()
        {
            // Only float is exercised here.
            LoadFromFileTestHelper<float>();
        }

    }
}
