namespace KoneElevatorDriverService

{
    partial class WindowsService
    {
        System.ComponentModel.IContainer components;


        void InitializeComponent()
        {
            components = new System.ComponentModel.Container();

            this.ServiceName = "Kone Elevator Driver Service";
        }
    }
}
