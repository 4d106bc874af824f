/*
 * Exercises the L3Edit form under xUnit by invoking its private handlers and reading its private
 * fields through reflection. Each test gets a fresh form and a random temporary folder, both
 * released in Dispose. makeRom writes a small LoROM image with compressed graphics, a stripe
 * tilemap and a RATS-protected bank. The tests then check canvas pixels, the current tile word and
 * the bytes a save writes back.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace L3Edit.Tests
{
	// 利用者の操作ごとに、本物の L3Edit フォームを private メンバ経由で動かします。
	public class L3EditTests : IDisposable
	{
		/// <summary>
		/// 0x7B is what LunarSNEStoPCRGB gives for a 5-bit channel of 15,
		/// (15&lt;&lt;3)|(15&gt;&gt;2) = 123, and a channel of 31 gives 0xFF.
		/// </summary>
		private const int White=0xFFFFFF,Red=0xFF0000,HalfRed=0x7B0000,HalfGreen=0x007B00,Blue=0x0000FF,Yellow=0xFFFF00,Cyan=0x00FFFF;
		private string dir;
		private L3Edit form;

		public L3EditTests(){
			Environment.CurrentDirectory=AppDomain.CurrentDomain.BaseDirectory;
			dir=Path.Combine(Path.GetTempPath(),Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			form=new L3Edit();
		}
		public void Dispose(){
			form.Dispose();
			Directory.Delete(dir,true);
		}

		private object call(string name,params object[] args){
			try{
				// Unwrapping TargetInvocationException lets Assert.Throws match the exception the
				// private method itself threw.
				return typeof(L3Edit).GetMethod(name,BindingFlags.NonPublic|BindingFlags.Instance).Invoke(form,args);
			}catch(TargetInvocationException ex){
				throw ex.InnerException;
			}
		}
		private T get<T>(string name){
			return (T)typeof(L3Edit).GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(form);
		}
		private void click(MouseButtons b,int x,int y){
			call("pictL3_MouseDown",null,new MouseEventArgs(b,1,x,y,0));
		}
		private static int rgb(Image img,int x,int y){
			return ((Bitmap)img).GetPixel(x,y).ToArgb()&0xFFFFFF;
		}
		private int canvas(int x,int y){
			return rgb(get<PictureBox>("pictL3").Image,x,y);
		}

		// mOpen_Click がダイアログの後で行う手順
		private void open(string path){
			typeof(L3Edit).GetField("fn",BindingFlags.NonPublic|BindingFlags.Instance).SetValue(form,path);
			if(!LM.LunarDLL.LunarOpenFile(path,0))throw new FileNotFoundException("FileNotFound",path);
			call("loadL3GFX");
			call("loadTiles");
			// If a load step throws, this close is skipped and the file stays open until the next
			// LunarOpenFile closes it first.
			LM.LunarDLL.LunarCloseFile();
			call("paintTiles");
		}

		// 0x100200 バイトの ROM: GFX 28-2B を LZ2 で、レイヤー3 画像 4 のストライプを $05:9294 に置きます
		private string makeRom(){
			byte[] rom=new byte[0x100200];
			byte[] alt0={0xFF,0x00,0xFF,0xF0},alt1={0x00,0xFF,0xFF,0x0F};
			for(int k=0;k<4;++k){
				// For k=1 this is $0D:8100, which the stub maps to 0x0D*0x8000+0x100+0x200 =
				// 0x68300, the offset the stream is copied to; the three address bytes go into
				// tables 0x32 apart.
				int snes=(0x0C+k)<<16|0x8000|k*0x100;
				rom[0x3B92+0x28+k]=(byte)snes;
				rom[0x3B92+0x32+0x28+k]=(byte)(snes>>8);
				rom[0x3B92+0x64+0x28+k]=(byte)(snes>>16);
				byte[] lz={
					0x0F,0xCC,0x3C,0xCC,0x3C,0xCC,0x3C,0xCC,0x3C,0xCC,0x3C,0xCC,0x3C,0xCC,0x3C,0xCC,0x3C,	// 0: 1,1,2,2,3,3,0,0
					0x8F,0x00,0x00,	// 1: 0 をコピー
					0x2F,0xFF,	// 2: 全部 3
					0x4F,alt0[k],alt1[k],	// 3: GFX ごとに違う
					0x6F,0x00,	// 4: 00 01 02 ...
					0xE4,0x2F,0x55,	// 5-7: 0,3,0,3...
					0xFF};
				lz.CopyTo(rom,(0x0C+k)*0x8000+k*0x100+0x200);
			}
			// $05:9294 maps to 5*0x8000+0x1294+0x200 = 0x29494, where the stripe is copied.
			rom[0x2920C]=0x94;
			rom[0x2920D]=0x92;
			rom[0x2920E]=0x05;
			byte[] stripe={
				0x50,0xA0,0x00,13,0x00,0x00,0x01,0x40,0x02,0x04,0x83,0x08,0x04,0x81,0x85,0x21,0x83,0x0D,
				0x50,0xC0,0x80,3,0x02,0x00,0x03,0x00,
				0xFF};
			stripe.CopyTo(rom,0x29494);
			// 0x80200 のバンクはほぼ RATS で守られた 0x00 で埋まっています
			byte[] rats={(byte)'S',(byte)'T',(byte)'A',(byte)'R',0xF7,0x7E,0x08,0x81};
			rats.CopyTo(rom,0x80200);
			string path=Path.Combine(dir,"smw.smc");
			File.WriteAllBytes(path,rom);
			return path;
		}

		[Fact]
		public void StartAndExit(){
			form.Show();
			Assert.Equal("Layer3Editor",form.Text);
			Assert.Equal(new[]{"ファイル(&F)","表示(&V)"},new[]{form.Menu.MenuItems[0].Text,form.Menu.MenuItems[1].Text});
			call("mExit_Click",null,EventArgs.Empty);
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void OpenShowsTilemapInPaletteColours(){
			open(makeRom());
			Assert.Equal(new[]{White,White,Red,Red,HalfRed,HalfRed,Cyan,Cyan},new[]{canvas(0,40),canvas(1,40),canvas(2,40),canvas(3,40),canvas(4,40),canvas(5,40),canvas(6,40),canvas(7,40)});
			Assert.Equal(new[]{Cyan,Red,White},new[]{canvas(8,40),canvas(12,47),canvas(15,43)});	// FlipX, 形式 4
			Assert.Equal(HalfGreen,canvas(19,44));	// パレット1, 形式 1
			Assert.Equal(Blue,canvas(24,40));	// GFX 29, 形式 2
			Assert.Equal(new[]{HalfRed,Cyan},new[]{canvas(38,40),canvas(38,47)});	// GFX 2A, FlipY, 形式 3
			Assert.Equal(new[]{Cyan,HalfRed},new[]{canvas(40,40),canvas(41,40)});	// GFX 2B, 形式 7
			Assert.Equal(new[]{White,Yellow},new[]{canvas(48,40),canvas(55,40)});	// パレット3
			Assert.Equal(new[]{HalfRed,White,Cyan},new[]{canvas(0,48),canvas(0,56),canvas(255,255)});	// 縦のストライプ
		}

		[Fact]
		public void OpenFailsOnMissingOrShortFile(){
			string path=makeRom();
			Assert.Throws<FileNotFoundException>(()=>open(path+".none"));
			byte[] rom=File.ReadAllBytes(path);
			// 0x60000 ends before the first GFX block at 0x60200, so reading it makes the stub's
			// next() throw EndOfStreamException, an IOException.
			Array.Resize(ref rom,0x60000);
			File.WriteAllBytes(path,rom);
			Assert.IsAssignableFrom<IOException>(Record.Exception(()=>open(path)));
		}

		[Fact]
		public void RightClickPicksAndLeftClickStamps(){
			open(makeRom());
			click(MouseButtons.Right,41,41);
			// In the SNES tilemap word, 0x2000 is priority and the low 10 bits the tile number,
			// shown in hex as 185.
			Assert.Equal(0x2185,get<ushort>("tmp"));
			Assert.True(get<CheckBox>("chkPriority").Checked);
			Assert.Equal("185",get<TextBox>("txtGFX").Text);
			click(MouseButtons.Right,8,40);
			Assert.Equal(0x4001,get<ushort>("tmp"));
			Assert.True(get<CheckBox>("chkFlipX").Checked);
			Assert.False(get<CheckBox>("chkPriority").Checked);
			click(MouseButtons.Left,100,100);
			// Pixel (100,100) is row 100/8 = 12, column 12 of the 32-tile-wide map.
			Assert.Equal(0x4001,get<ushort[]>("tile")[12*32+12]);
			Assert.Equal(White,canvas(103,96));
		}

		[Fact]
		public void ControlsEditCurrentTile(){
			open(makeRom());
			get<TextBox>("txtGFX").Text="0";
			call("btnGFXch_Click",null,EventArgs.Empty);
			get<ComboBox>("comboPalette").SelectedIndex=2;
			get<CheckBox>("chkPriority").Checked=false;
			get<CheckBox>("chkFlipX").Checked=true;
			get<CheckBox>("chkFlipY").Checked=true;
			// 0xC800 = 0x8000 (flip Y) | 0x4000 (flip X) | 2<<10 (palette 2), tile 0, no priority.
			Assert.Equal(0xC800,get<ushort>("tmp"));
			Image preview=get<PictureBox>("pictTmp").Image;
			Assert.Equal(new[]{Cyan,Blue,White},new[]{rgb(preview,4,4),rgb(preview,36,4),rgb(preview,60,60)});
		}

		[Fact]
		public void SaveMovesStripeBehindRatsThenOverwritesIt(){
			string path=makeRom();
			open(path);
			click(MouseButtons.Right,8,40);
			click(MouseButtons.Left,24,80);
			call("mSave_Click",null,EventArgs.Empty);
			byte[] rom=File.ReadAllBytes(path);
			// $11:8008 maps to 0x11*0x8000+0x8+0x200 = 0x88208, just past the new RATS tag.
			Assert.Equal(new byte[]{0x08,0x80,0x11},new[]{rom[0x2920C],rom[0x2920D],rom[0x2920E]});
			// Size field 0x06C4 = 1732 is the stripe length minus one, so the stripe ends with
			// 0xFF at 0x88208+1732.
			Assert.Equal(new byte[]{(byte)'S',(byte)'T',(byte)'A',(byte)'R',0xC4,0x06,0x3B,0xF9,0x50,0xA0,0x06,0xBF},new ArraySegment<byte>(rom,0x88200,12));
			Assert.Equal(new byte[]{0x01,0x40,0xFC,0x38},new ArraySegment<byte>(rom,0x88208+4+163*2,4));
			Assert.Equal(0xFF,rom[0x88208+1732]);

			// 開き直しを取り消しても開いているファイルへ保存します
			Timer cancel=new Timer{Interval=100};
			// Closing a form removes it from Application.OpenForms, so the loop runs over a copy.
			cancel.Tick+=(s,e)=>{foreach(Form f in new System.Collections.ArrayList(Application.OpenForms))f.Close();};
			cancel.Start();
			call("mOpen_Click",null,EventArgs.Empty);
			cancel.Dispose();
			click(MouseButtons.Left,32,80);
			call("mSave_Click",null,EventArgs.Empty);
			byte[] rom2=File.ReadAllBytes(path);
			Assert.Equal(new byte[]{0x01,0x40,0x01,0x40},new ArraySegment<byte>(rom2,0x88208+4+163*2,4));
			// Patching back the column-4 stamp makes the whole file equal to the first save, so
			// the second save rewrote the stripe in place.
			rom2[0x88208+4+164*2]=0xFC;
			rom2[0x88208+4+164*2+1]=0x38;
			Assert.Equal(rom,rom2);

			open(path);
			ushort[] tile=get<ushort[]>("tile");
			Assert.Equal(new ushort[]{0x4001,0x4001,0x0000,0x4001},new[]{tile[10*32+3],tile[10*32+4],tile[5*32],tile[5*32+1]});
		}

		[Fact]
		public void ViewMenuTogglesLines(){
			form.Show();
			call("mStatusOnOff_Click",null,EventArgs.Empty);
			call("mColOnOff_Click",null,EventArgs.Empty);
			Assert.False(get<MenuItem>("mStatusOnOff").Checked||get<PictureBox>("lineStatus").Visible);
			Assert.False(get<MenuItem>("mColOnOff").Checked||get<PictureBox>("lineLeft").Visible||get<PictureBox>("lineRight").Visible||get<PictureBox>("lineBottom").Visible);
			call("mStatusOnOff_Click",null,EventArgs.Empty);
			Assert.True(get<MenuItem>("mStatusOnOff").Checked&&get<PictureBox>("lineStatus").Visible);
			Assert.False(get<PictureBox>("lineLeft").Visible);
		}
	}
}
